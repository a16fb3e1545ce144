/*
 * Holds one project video entry: its file name plus frame size, frame rate and frame count, which
 * SetFileName fills by opening the file once as a DXVideoObject.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Serialization;

namespace CyvaNex
{
	public class DXProjectAVI : DXProjectElement
	{
		public const string EXTENSION_AVI = "avi";

		public Size Size { get; private set; }

		public double FrameRate { get; private set; }

		public int NFrames { get; private set; }

		private string _FileName;
		/// <summary>
		/// Assigning here only stores the name; Size, FrameRate and NFrames keep their old values
		/// until SetFileName is called.
		/// </summary>
		public string FileName
		{
			get => _FileName;
			set
			{
				if (value == _FileName)
					return;
				_FileName = value;
			}
		}

		public void SetFileName(string fileName)
		{
			_FileName = fileName;

			DXVideoObject video = new DXVideoObject("", fileName, null, PixelFormat.Format24bppRgb);
			Size = video.FrameSize;
			FrameRate = video.FrameRate;
			NFrames = video.NFrames;
		}

		public override int GetHashCode() => (int)ID;
	}
}
