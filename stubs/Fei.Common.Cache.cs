// Stand-in for the vendor library Fei.Common.Cache (not available): a resource shared
// by reference counting, as PerseusMemoryLimitedCache and the tile providers use it.
using System;

namespace Fei.Common.Cache
{
	/// <summary>
	/// Owns a resource shared through references. The SharedDisposable itself holds one
	/// reference; the resource is disposed, once, when the SharedDisposable and every
	/// reference it handed out are disposed.
	/// </summary>
	public class SharedDisposable<T> : IDisposable where T : class, IDisposable
	{
		private readonly object syncRoot = new object();
		private int numReferences = 1;
		private bool disposed;

		public SharedDisposable(T resource, Guid id)
		{
			Resource = resource;
		}

		public T Resource { get; }

		public Reference<T> AddReference()
		{
			lock (syncRoot)
			{
				if (numReferences == 0)
					throw new ObjectDisposedException(nameof(SharedDisposable<T>));
				numReferences++;
				return new Reference<T>(this);
			}
		}

		public int GetNumReferences()
		{
			lock (syncRoot)
			{
				return numReferences;
			}
		}

		public void Dispose()
		{
			lock (syncRoot)
			{
				if (disposed)
					return;
				disposed = true;
			}
			Release();
		}

		internal void Release()
		{
			lock (syncRoot)
			{
				if (--numReferences > 0)
					return;
			}
			Resource?.Dispose();
		}
	}

	/// <summary>
	/// One holder's reference to a shared resource; disposing it releases the reference.
	/// </summary>
	public class Reference<T> : IDisposable where T : class, IDisposable
	{
		private SharedDisposable<T> owner;

		internal Reference(SharedDisposable<T> owner)
		{
			this.owner = owner;
			Resource = owner.Resource;
		}

		public T Resource { get; }

		public void Dispose()
		{
			var released = System.Threading.Interlocked.Exchange(ref owner, null);
			released?.Release();
		}
	}
}
