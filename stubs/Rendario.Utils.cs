// Stand-in for the vendor library Rendario.Utils (not available): finds a unit by the
// name that Bio-Formats metadata gives it.
using System;
using Rendario.Types;

namespace Rendario.Utils
{
	public static class UnitDefinition
	{
		/// <summary>
		/// The unit of type T for the given name, or null for a name that is not known.
		/// </summary>
		public static T Find<T>(string name) where T : class
		{
			LinearUnit unit;
			switch (name?.Trim().ToLowerInvariant())
			{
				case "m": case "meter": case "meters": unit = LinearUnit.Meters; break;
				case "mm": case "millimeter": case "millimeters": unit = LinearUnit.Millimeters; break;
				case "µm": case "um": case "micron": case "microns": case "micrometer": case "micrometers": unit = LinearUnit.Micrometers; break;
				case "nm": case "nanometer": case "nanometers": unit = LinearUnit.Nanometers; break;
				case "pm": case "picometer": case "picometers": unit = LinearUnit.Picometers; break;
				default: unit = null; break;
			}
			return unit as T;
		}
	}
}
