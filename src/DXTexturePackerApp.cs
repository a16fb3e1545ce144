/*
 * Builds sprite sheets by running the external TexturePacker command line on an image folder. It
 * then turns every resulting XML into a .dxatlas file and every matching PNG into a .trans
 * transparency file. The name-only overload derives both output paths inside the atlas folder.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Drawing;

namespace CyvaNex
{
	public static class DXTexturePackerApp
	{
		private static string QuoteArgument(string value)
		{
			if(value == null) return "\"\"";
			// A trailing backslash would escape the closing quote under Windows argument parsing,
			// so it is doubled.
			if(value.EndsWith("\\"))
			{
				value += "\\";
			}
			return "\"" + value + "\"";
		}

		public static void CreateAtlas(string imagesFolder, string atlasFolder, string xmlFileName, string atlasFileName, bool force = false, bool autoTrim = true)
		{
			// Clean folder first
			foreach(string file in Directory.GetFiles(atlasFolder))
			{
				// Removes earlier outputs by prefix, so base name "hero" also deletes
				// "heroes.png".
				if(Path.GetFileName(file).StartsWith(Path.GetFileNameWithoutExtension(atlasFileName)))
				{
					File.Delete(file);
				}
			}

			ProcessStartInfo startInfo = new ProcessStartInfo();
			// The .tps template chooses trimming; {n1}{v} in the output names is left for
			// TexturePacker to fill, so one run may write several xml/png pairs.
			startInfo.Arguments = string.Format("{0} {1} --data {2} --sheet {3} {4}", QuoteArgument(imagesFolder), autoTrim ? "DXTemplate.tps" : "DXTemplateNoTrim.tps", QuoteArgument(xmlFileName.Replace(".xml", "{n1}{v}.xml")), QuoteArgument(atlasFileName.Replace(".png", "{n1}{v}.png")), (force) ? "--force-publish" : "");

			string lastWorkingProgramFileName = @"C:\Program Files\CodeAndWeb\TexturePacker\bin\TexturePacker.exe";
			if(File.Exists(lastWorkingProgramFileName))
			{
				startInfo.FileName = lastWorkingProgramFileName;
			}
			else
			{
				startInfo.FileName = @"WindowsDevTools\TexturePacker\bin\TexturePacker.exe";
			}

			startInfo.UseShellExecute = false;
			startInfo.WindowStyle = ProcessWindowStyle.Normal;
			Process p = Process.Start(startInfo);
			// Blocks until the packer exits, because the loop below reads its outputs.
			p.WaitForExit();

			// Every .xml in the folder is processed, including those of other atlases, and each
			// needs a PNG of the same name.
			foreach(string file in Directory.GetFiles(atlasFolder, "*.xml"))
			{
				// Convert from xml to dxatlas...
				DXAtlas.ConvertFromXMLToDXAtlas(file);

				// Create transparency data...
				Bitmap bmpImage = new Bitmap(Path.ChangeExtension(file, "png"));
				DXHelper_Image.ClearAlphaValues(bmpImage);

				int pixelBorder = 3;

				DXHelper_Image.TransparencyData trans = DXHelper_Image.TransparencyData.From(bmpImage, DXRGBChannel.Alpha, pixelBorder, 32);
				bmpImage.Dispose();
				trans.SaveToFile(Path.ChangeExtension(file, ".trans"));
			}
		}

		public static void CreateAtlas(string imagesFolder, string atlasFolder, string name, bool force = false, bool autoTrim = true)
		{
			string xmlFileName = Path.Combine(atlasFolder, name + ".xml");
			string imageFileName = Path.Combine(atlasFolder, name + ".png");
			CreateAtlas(imagesFolder, atlasFolder, xmlFileName, imageFileName, force, autoTrim);
		}
	}
}
