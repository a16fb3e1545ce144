using System;
using System.ComponentModel;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Sound file picker offering the sound paths of the last loaded project; any other text is
	/// accepted too.
	/// </summary>
	public class DXConverter_Sound : StringConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return false;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			var sounds = DXProject.LastLoaded?.SoundList;
			return new TypeConverter.StandardValuesCollection(sounds == null ? new string[0] : sounds.SelectMany(c => c.Value.Values).OrderBy(s => s).ToArray());
		}
	}
}
