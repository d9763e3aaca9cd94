// Stand-in for the vendor library Fei.Imaging.IO (not available): opens a TIFF file with
// LibTiff.NET and tells whether it carries the microscope vendor's private tags.
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Fei.Imaging.IO
{
	public class TiffFileReader : IDisposable
	{
		// Private TIFF tags of the microscope vendor: XT ini-style text and XML metadata.
		private const int FeiSfegTag = 34680;
		private const int FeiHeliosTag = 34682;
		private const int FeiTitanTag = 34683;

		private Tiff tiff;

		public TiffFileReader(string fileName)
		{
			tiff = Tiff.Open(fileName, "r");
			if (tiff == null)
				throw new IOException("Cannot open the TIFF file " + fileName + ".");
		}

		public bool HasFeiXtPrivateData
		{
			get { return HasTag(FeiSfegTag) || HasTag(FeiHeliosTag); }
		}

		public bool HasFeiXmlPrivateData
		{
			get { return HasTag(FeiTitanTag); }
		}

		private bool HasTag(int tag)
		{
			return tiff.GetField((TiffTag)tag) != null;
		}

		public void Dispose()
		{
			tiff?.Dispose();
			tiff = null;
		}
	}
}
