/*
 * Describes one project frame: an acceleration value, an optional sound with a loop flag, and a
 * table of object instances keyed by ulong that the constructor creates empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace CyvaNex
{
	public class DXProjectFrame
	{
		[Browsable(false)]
		public Dictionary<ulong, DXProjectObjectInstance> ObjectInstances { get; set; }

		public float Aceleration { get; set; }

		[TypeConverter(typeof(DXConverter_Sound))]
		public string Sound { get; set; }

		public bool SoundLoop { get; set; }

		public DXProjectFrame()
		{
			ObjectInstances = new Dictionary<ulong, DXProjectObjectInstance>();
		}
	}
}
