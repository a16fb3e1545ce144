/*
 * Plays frames read from a zip as this object's image, paced by the scene's virtual time, with a
 * same-named mp3 alongside when one exists. Play, Stop and Pause only record a requested state,
 * which OnRender applies on the next render: it starts a background task when playback begins and
 * waits for it on stop. That task decodes frames ahead of _CurrentFrame into the shared _Frames
 * array and frees those outside the window. Frame 0 is decoded once at construction and stays as
 * the stopped image.
 */
using CyvaNex;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using CyvaNex.Serialization;
using System.Drawing;

namespace CyvaNex
{
	public class DXVideoZipObject: DXObject
	{
		ZipVideo _ZipVideo;
		Task _Task;
		DXImage[] _Frames; // one image a frame: an image that is collected disposes its bitmap
		int _FrameCount;
		double _FPS = 30;
		double _FrameTime = (1000.0 / 30.0);
		TVideoState _VideoState;
		TVideoState _NewVideoState;
		bool _Loop;
		int _IDSound;
		string _SoundName;
		DXImage _FirstImage; // held: a DXImage that is collected disposes its bitmap

		public event Action<DXObject> OnFinishPlaying;

		public int Duration
		{
			// Frame count times milliseconds per frame: 90 frames at 30 fps give 3000 ms.
			get { return (int)(_FrameCount*(1000.0 / _FPS)); }
		}
		public Bitmap FirstFrame
		{
			get { return _Frames[0].GetBitmap(); }
		}

		public TVideoState VideoState
		{
			get { return _VideoState; }
		}

		public enum TVideoState
		{
			Stopped,
			Playing,
			Paused
		}

		public DXVideoZipObject(string fileName)
			: base(fileName)
		{
            _ZipVideo = new ZipVideo(fileName);
			_FrameCount = _ZipVideo.GetFrameCount();
			_Frames = new DXImage[_FrameCount];

			_Frames[0] = _ZipVideo.GetFrame(0);
			Image = _FirstImage = _Frames[0];
			Image.GPULife = DXImage.TGPULife.OnlyDiscardIfNeeded;
			Size = FirstFrame.Size;

			//Playing
			_FrameTime = 1000 / _FPS;
			// The sound is looked up beside the video, e.g. intro.zip pairs with intro.mp3; every
			// sound call is skipped when it is absent.
			string soundName = Path.ChangeExtension(fileName, ".mp3");
			if (File.Exists(soundName))
				_SoundName = soundName;
		}

		public void Play(bool loop = false)
		{
			_Loop = loop;
			_NewVideoState = TVideoState.Playing;
		}
		public void Stop()
		{
			_NewVideoState = TVideoState.Stopped;
		}
		public void Pause()
		{
			_NewVideoState = TVideoState.Paused;
		}
		protected override void OnRender()
		{
			if (_NewVideoState != _VideoState)// verificatr changedState
			{
				if (_NewVideoState == TVideoState.Playing && _VideoState == TVideoState.Stopped)// start playing
				{
					_Task = new Task(ExtractFramesTask);
					_EndTask = false;
					_Task.Start();
					_Time = Scene.VirtualTime;

				}
				if (_NewVideoState == TVideoState.Stopped && _VideoState != TVideoState.Stopped)//stop
				{
					Image = _FirstImage;
					_CurrentFrame = 0;						

					_EndTask = true;
					_Task?.Wait();
					_Task = null;

					_VideoState = TVideoState.Stopped;

					if (_SoundName != null)
						DXSoundSystem.StopSound(_IDSound);

					if (OnFinishPlaying != null) OnFinishPlaying(this);
					return;
				}

				if (_NewVideoState == TVideoState.Playing && _VideoState == TVideoState.Paused)// continue
				{
					// Back-dates the start so elapsed time lands mid-frame: resuming on frame 5 at
					// 33.3 ms per frame gives about 183 ms, which truncates back to 5.
					_Time = Scene.VirtualTime - (_CurrentFrame + 0.5) * _FrameTime; // mid-frame: truncating never gives the previous one
					if (_SoundName != null)
						DXSoundSystem.ContinueSound(_IDSound);
				}

				_VideoState = _NewVideoState;		
			}

			if (_VideoState == TVideoState.Paused)
			{
				if (_SoundName != null)
					DXSoundSystem.PauseSound(_IDSound);
				return;
			}

			if (_VideoState == TVideoState.Stopped)
			{
				Image = _FirstImage;
				return;
			}

			// Elapsed time to index, e.g. 100 ms at 33.3 ms per frame is frame 3; it is not
			// wrapped here.
			var frame = (int)((Scene.VirtualTime - _Time) / _FrameTime);

			// Still on the same frame, so only its bitmap is reloaded; without looping the raw
			// index is compared, so running past the end falls through to the stop check.
			if (_CurrentFrame == (_Loop ? (frame + _FrameCount) % _FrameCount : frame))
			{
				int indexFrame = (frame + _FrameCount) % _FrameCount;				
				if (_Frames[indexFrame] != null)
					_Frames[indexFrame].LoadBitmap(false);
				return;
			}

			// Sound starts when playback first moves off frame 0, and again after each loop wrap.
			if (_CurrentFrame == 0 && _SoundName!=null)
				_IDSound = DXSoundSystem.PlaySound(_SoundName, false);

			if (_Loop == false && frame >= _FrameCount)
			{
				_NewVideoState = TVideoState.Stopped;
				return;
			}

			// Wrapping covers looping; a frame the task has not decoded yet is skipped and the
			// previous image stays.
			_CurrentFrame = (frame + _FrameCount) % _FrameCount;
			DXImage bitmap = null;
			lock (this)
				bitmap = _Frames[_CurrentFrame];
			if (bitmap != null)
			{
				Image = bitmap;
			}
			else
				DXHelper_Console.Debug_WriteLine("Frame Skipped: " + _CurrentFrame);
		}

		const int NFramesAhead = 10;
		int _CurrentFrame = 0;
		bool _EndTask = false;
		double _Time = 0;
		void ExtractFrames()
		{
			// Snapshot, since OnRender moves _CurrentFrame concurrently. With 90 frames, looping
			// and current 85, frames 86 to 89 and 1 to 5 are decoded, while 6 to 83 are freed.
			int current = _CurrentFrame;
			for (int i = current + 1; i < current + NFramesAhead + 1; i++)
			{
				int indexFrame = i;
				if (_Loop)
				{
					indexFrame = i % _FrameCount;
				}
				if (indexFrame < _FrameCount && indexFrame != 0)
				{
					Bitmap bitmap = null;
					if (_Frames[indexFrame] == null)
					{
						bitmap = _ZipVideo.GetFrame(indexFrame);
						lock (this)
							_Frames[indexFrame] = new DXImageBitmap(bitmap);
					}

				}
			}
			for (int i = 1; i < _FrameCount; i++)
			{
				if (i != current && _Frames[i] != null && i != current - 1)
				{
					if (_Loop == false || i != current - 1 || current != 0)
					{
						if (_Frames[i] != Image)//verificar se esta sendo utilizado
						{
							var remove = false;
							if (i > current + NFramesAhead)
								remove = true;
							if (_Loop)
							{
								if (i < current && i + _FrameCount > current + NFramesAhead)
									remove = true;
							}
							else
							{
								if (i < current)
									remove = true;
							}

							if (remove)
							{
								_Frames[i].Dispose();
								_Frames[i] = null;
							}
						}
					}
				}
			}		
		}

		/// <summary>
		/// Runs until Stop sets _EndTask, then frees frames 1 onward so only frame 0 survives;
		/// sleeps 1 ms between passes.
		/// </summary>
		void ExtractFramesTask()
		{
			while (true)
			{
				if (_EndTask)
				{
					for (int i = 1; i < _FrameCount; i++)
					{
						if (_Frames[i] != null)
						{
							_Frames[i].Dispose();
							_Frames[i] = null;
						}
					}

					return;
				}
				ExtractFrames();
				Thread.Sleep(1);
			}
		}

		~DXVideoZipObject()
		{
			//Kill other frames
			for (int i = 0; i < _FrameCount; i++)
			{
				if (_Frames[i] != null)
				{
					_Frames[i].Dispose();
					_Frames[i] = null;
				}
			}
			_ZipVideo.Dispose();
		}
	}
}
