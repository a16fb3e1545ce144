/*
 * Shows a video file through the platform's video interface, which it gets at construction. Open
 * closes any existing handle, then opens the file at the object's rounded size with OnFrame as the
 * frame callback, and reads the frame count and frame size. The shared _Handle links Open, Play,
 * Stop and Close: Close nulls it, and Play reopens when it is null. OnFrame defers swapping in
 * each frame to the start of the next game frame. Removing the object from its scene stops
 * playback and then closes the handle.
 */
using System;
using System.Drawing;


namespace CyvaNex
{
    public class DXVideoObject : DXObject
    {

        IDXVideo _VideoInterface;
        object _Handle;
        Size _FrameSize;
        public string VideoFile { get; set; }
        bool _IsPlaying;
        bool _IsPaused;
        int _CurrentFrame = -1;
        int _NFrames = 0;
        bool _Loop = true;
        /// <summary>
        /// Fixed at 30 in the shown code and used by the timing properties.
        /// </summary>
        double _FrameRate = 30;
        double? _VirtualTimeBeginning;
        double _CurrentTimePlaying;
        float _Speed = 1;
        public double FrameRate
        {
            get
            {
                return _FrameRate;
            }
        }
        /// <summary>
        /// Milliseconds per frame, for example 1000 / 30 ≈ 33.3 at the default rate.
        /// </summary>
        public double FrameTime
        {
            get
            {
                return 1000 / FrameRate;
            }
        }
        public int NFrames
        {
            get
            {
                return _NFrames;
            }
        }

        public float Speed
        {
            get
            {
                return _Speed;
            }
            set
            {
                _Speed = value;
            }
        }
        public Size FrameSize
        {
            get
            {
                return _FrameSize;
            }
        }
        public bool Loop
        {
            get
            {
                return _Loop;
            }
            set
            {
                _Loop = value;
            }
        }

        public bool IsPlaying
        {
            get
            {
                return _IsPlaying;
            }
        }

        public bool IsPaused
        {
            get
            {
                return _IsPaused;
            }
            set
            {
                _IsPaused = value;
            }
        }

        public bool IsOpened
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Milliseconds scaled by Speed. For example, 300 frames at 30 fps gives 10000, or 5000 at
        /// Speed 2.
        /// </summary>
        public int TotalDuration
        {
            get
            {
                return (int)Math.Round((1000 * this._NFrames / (float)this._FrameRate) / Speed);
            }
        }

        public int RemainingTime
        {
            get
            {
                // Counts frames from _CurrentFrame to the end. For example, frame 150 of 300 at 30
                // fps and Speed 1 gives 5000.
                return (int)Math.Round((1000 * (this._NFrames - this._CurrentFrame) / (float)this._FrameRate) / Speed);
            }
        }

        public int StartingTime { get; set; } = 0;
        System.Drawing.Imaging.PixelFormat _Format = System.Drawing.Imaging.PixelFormat.Format24bppRgb;

        /// <summary>
        /// A null size gives 200 by 200. Size is set before Open because Open passes it to the
        /// interface, and Open then replaces _FrameSize with the reported size.
        /// </summary>
        public DXVideoObject(string id, string videoFile, Size? size = null, System.Drawing.Imaging.PixelFormat format = System.Drawing.Imaging.PixelFormat.Format24bppRgb)
            : base(id)
        {
            this._Format = format;
            if (size != null)
            {
                _FrameSize = size.Value;
            }
            else
            {
                _FrameSize = new Size(200, 200);
            }

            VideoFile = videoFile;

            Size = _FrameSize;

            _VideoInterface = DXPlatform.Current.GetVideoInterface();

            Open(videoFile);
            FlipY = false;
        }

        public void SelectFrame(int nFrame)
        {

        }

        Bitmap image;
        
        /// <summary>
        /// Open the video file and reads the number of frames and the frame size
        /// </summary>
        private void Open(String fileName)
        {
            // Closing first keeps a reopen from leaving a previous handle open.
            Close();

            _Handle = _VideoInterface.Open(fileName, System.Drawing.Size.Round(Size), OnFrame, this._Format);
            _NFrames = _VideoInterface.GetFramesCount(_Handle);
            _FrameSize = _VideoInterface.GetFrameSize(_Handle);

            SelectFrame(0);
        }


        /// <summary>
        /// Close the video file
        /// </summary>
        private void Close()
        {
            if (_Handle != null)
            {
                _VideoInterface.Close(_Handle);
                _Handle = null;
            }
        }

        void OnFrame(Bitmap frame)
        {
            // Deferred to the start of a frame so the image is replaced between frames. A bitmap
            // equal to the current image's bitmap is ignored, so the shown image is not disposed.
            DXGame.Current.InvokeOnStartFrame(() =>
            {
                if (this.Image != null)
                {
                    if (frame == this.Image.GetBitmap())
                    {
                        return;
                    }
                    this.Image.UnloadFromGPU();
                    this.Image.Dispose();
                }
                this.Image = frame;
                this.Image.TransparencyData = DXHelper_Image.TransparencyData.Opaque;
                PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;
            });
        }
        /// <summary>
        /// The loop argument overwrites Loop, and timeInitial is stored as the current playing
        /// time.
        /// </summary>
        public void Play(int timeInitial = 0, bool loop = false)
        {
            _IsPlaying = true;
            _IsPaused = false;
            _Loop = loop;
            _VirtualTimeBeginning = null;
            _CurrentTimePlaying = timeInitial;
            // The handle is null after scene removal or disposal, so playing again reopens the
            // file.
            if (_Handle == null)
            {
                Open(VideoFile);
            }
            _VideoInterface.Play(_Handle, loop);
        }

        public void Stop()
        {
            // Returning early keeps Stop from reaching the interface when nothing is playing.
            if (!_IsPlaying)
            {
                return;
            }
            _VideoInterface.Stop(_Handle);
            _IsPlaying = false;
            _IsPaused = false;
            _CurrentTimePlaying = 0;
            _VirtualTimeBeginning = null;
        }

        protected override void OnRender()
        {
            if (!_IsPlaying)
            {
                return;
            }

            if(_IsPaused)
            {
                return;
            }
            
        }

        protected override void OnSceneRemoved()
        {
            base.OnSceneRemoved();
            // Playback is stopped while the handle is still open, then the handle is closed.
            this.Stop();
            Close();
        }

        protected override void OnDispose()
        {
            Close();
        }



        private void LoadImageInGPU()
        {
            if(this.Image != null)
            {
                this.Image.UnloadFromGPU();
            }
            this.Image = this.image;
            this.Image.GPULife = DXImage.TGPULife.KeepAlways;
            this.Image.LoadInGPU();
        }


    }
}
