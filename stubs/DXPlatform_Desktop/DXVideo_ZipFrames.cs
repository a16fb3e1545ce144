using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using CyvaNex.Serialization;

namespace CyvaNex
{
	/// <summary>
	/// A plain stand-in for the platform's video decoder, which we don't have: a video file here is a
	/// zip of frame images in name order (read by ZipVideo) played at 30 frames per second. Frames
	/// come at the size asked in Open (the first frame's size if empty) and in its pixel format;
	/// Play pushes them to onFrame from a timer thread until the last one (or round again when
	/// looping) or Stop. No full-screen video.
	/// </summary>
	public class DXVideo_ZipFrames : IDXVideo
	{
		public const int FramesPerSecond = 30;

		class Video
		{
			public ZipVideo Zip;
			public Size Size;
			public PixelFormat Format;
			public Action<Bitmap> OnFrame;
			public Timer Timer;
			public int Next;
			public bool Loop;
		}

		public object Open(string fileName, Size size, Action<Bitmap> onFrame, PixelFormat format = PixelFormat.Format24bppRgb)
		{
			var v = new Video { Zip = new ZipVideo(fileName), Size = size, Format = format, OnFrame = onFrame };
			if (size.IsEmpty)
				using (var first = v.Zip.GetFrame(0))
					v.Size = first.Size;
			return v;
		}

		public void Close(object handle)
		{
			Stop(handle);
			((Video)handle).Zip.Dispose();
		}

		public Size GetFrameSize(object handle) => ((Video)handle).Size;

		public int GetFramesCount(object handle) => ((Video)handle).Zip.GetFrameCount();

		public Bitmap GetFrame(object handle, int nFrame)
		{
			var v = (Video)handle;
			using (var frame = v.Zip.GetFrame(nFrame))
			{
				var b = new Bitmap(v.Size.Width, v.Size.Height, v.Format);
				using (var g = Graphics.FromImage(b))
					g.DrawImage(frame, 0, 0, b.Width, b.Height);
				return b;
			}
		}

		public void Play(object handle, bool loop = false)
		{
			var v = (Video)handle;
			lock (v)
			{
				Stop(v);
				v.Next = 0;
				v.Loop = loop;
				var timer = new Timer(t => Tick(v, t));
				v.Timer = timer;
				timer.Change(0, 1000 / FramesPerSecond);
			}
		}

		void Tick(Video v, object timer)
		{
			lock (v)
			{
				if (v.Timer != timer) // stopped, or a callback of an earlier Play
					return;
				if (v.Next == v.Zip.GetFrameCount())
				{
					if (!v.Loop)
					{
						Stop(v);
						return;
					}
					v.Next = 0;
				}
				v.OnFrame(GetFrame(v, v.Next++));
			}
		}

		public void Stop(object handle)
		{
			var v = (Video)handle;
			lock (v)
			{
				v.Timer?.Dispose();
				v.Timer = null;
			}
		}

		public void PlayFullScreenVideo(string fileName, Action onFinish) => throw new NotSupportedException("No full-screen video in the stand-in.");

		public void StopFullScreenVideo() => throw new NotSupportedException("No full-screen video in the stand-in.");
	}
}
