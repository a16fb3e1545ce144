using CyvaNex.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaNex
{
    public abstract class DXGame : DXInputReceiver, IDisposable
    {
        public const int IAUpdatesPerSecond = 30;
        public const int IASkipUpdatesRatio = 1;
        public const float IAUpdatesPerSecondF = 30f;
        public const double IASecondsPerUpdate = 1000.0 / IAUpdatesPerSecond / 1000.0;
        public const float IASecondsPerUpdateF = (float)(1000f / IAUpdatesPerSecondF / 1000f);
        public const double IAInterval = 1000.0 / IAUpdatesPerSecond;
        public const float IAIntervalF = (float)(1000f / IAUpdatesPerSecondF);
        public const int IAIntervalTicks = 33;

        public const int MsPerMinute = 60000;
        public const float MsPerMinuteF = 60000f;
        public const int MsPerSecond = 1000;
        public const float MsPerSecondF = 1000f;
        public const int MaxZValue = int.MaxValue - 10;

        public const string ExeName = "TheyAreBillions.exe";
        public const string ExtensionTextureCompressed = ".dat";
        public const string ExtensionTransparencyData = ".trans";
        public const string PathWindowsDevTools = "WindowsDevTools";
        public const string ExtensionCheckFile = ".zxcheck";
        public const bool IsDebugCompilation =
#if DEBUG        
            true;
#else
            false;
#endif

        public static bool ExceptionUnmananged = true;

        public new static int MaxGamePads = 4;
        public static float GUIScalingFactor = 2;

        private double _TimeStartFrame;
        private double _TimeStartRender;
        private double _TimeFinishFrame;
        private double _TimeElapsedInFrame;

        internal int _TimeLastThreadUsage;
        internal double _TotalTimeInRender;
        internal double _TotalTimeInLogic;
        internal double _TotalTimeInPathFinding;
        internal double _TotalTimeInPhysics;
        internal double _ThreadRenderUsage;
        internal double _ThreadLogicUsage;
        internal double _ThreadPathfindingUsage;
        internal double _ThreadPhysicsUsage;
        public float PhysicsUsageFactor = 0f;
        public float IALogicUsageFactor = 0f;
        private int _TimePhysicsSleep = 0;
        public long IAIteration = 0;
        public int IAIterationInt = 0;

        public static int IDThreadDrawing { get; private set; }
        public static int IDThreadPhysics { get; private set; }

        public static object SyncLogic = new object();
        public static object SyncDrawing = new object();
        public static DXSimpleReadWriteLock LockSystems = new DXSimpleReadWriteLock();
        public static bool IsInDesigner = false;
        public static bool IsDebuggerAttached = Debugger.IsAttached;

        private Thread _ThreadPhysic;
        private Task _TaskLogic;
        private double _GameTime;
        private double _GameElapsedTime;

        public static DXGame Current { get; set; }

        private DXTextObject _OFrameRate;
        private DXGameConfiguration _Configuration;
        private bool _LogOnRenderDone;
        private DXObject _OAccesibility;
        private static DXImage _ImagePhysicCircle = DXImageBitmap.From(DXHelper_Image.CircleBitmap(new Size(500, 500), DXHelper_Image.TypeOfFill.Solid, Color.Red, Color.Red), "_ImagePhysicCircle");
        private static DXImage _ImagePhysicRectangle = DXImage.FromColor(Color.Red);
        private static TViewObjects _LastViewObjects = TViewObjects.Full;
        private Bitmap _BMPAccesibility;
        private Dictionary<DXPhysicBody, DXObject> BodiesDrawn;

        public static double LastGameTimeIAUpdate { get; set; }

        public static double LastTimeIAUpdate { get; private set; }
        public static double CurrentFrameIAFactor { get; private set; }
        public static float CurrentFrameIAFactorF { get; private set; }

        public static object SyncUsage = new object();

        public event Action EventOnUpdate;

        public string Name { get; set; }
        public DXPlatform Platform { get; private set; }
        public DXScene Scene { get; private set; }

        public enum TViewObjects
        {
            Full,
            Semi,
            Hidden
        }

        public DXGame()
        {
            IsDebuggerAttached = Debugger.IsAttached;
            DXGame.Current = this;
            this.EnableMouseEvents = true;
            this.InputState = new DXInputState();
            this.InputStateLastFrame = new DXInputState();
            this.SpecialKeysEnabled = true;
            this.AllowMouseChangeCamera = true;

            Focused = true;
            Visible = true;
            foreach (Object o in Enum.GetValues(typeof(DXObject.TBlendMode)))
                _EditableBlendModes.Add((DXObject.TBlendMode)o);

            Current = this;
            GameSpeed = 1;
            IDThreadDrawing = Thread.CurrentThread.ManagedThreadId;
            DefaultSceneCursor = DXDefaultCursors.Default;
        }

        protected abstract void OnStartFrame();
        protected abstract void OnFinishFrame();

        private void Init(DXPlatform platform, DXScreenParameters screenParametes = null)
        {
            this.Platform = platform;
            platform.GameWindow = this;

            if (screenParametes == null)
                screenParametes = platform.GetCurrentScreenParameters(0);

            UpdateOldScreenParameters(screenParametes);

            if (platform.GetCursorManager().SupportNativeCursors)
                UseObjectCursors = false;
            else
                UseObjectCursors = true;

            ScreenParameters = screenParametes;
            platform.Init(screenParametes);
        }

        private void CreateFrameRateLabelObject()
        {
            _OFrameRate = new DXTextObject();
            try
            {
                _OFrameRate.TextRenderer.Font = new Font("Arial", 12f * DXGame.GUIScalingFactor, FontStyle.Bold, GraphicsUnit.Pixel);
            }
            catch
            {
                _OFrameRate.TextRenderer.Font = DXTextRenderer.DefaultFont;
            }
            _OFrameRate.TextRenderer.BorderWidth = 2 * DXGame.GUIScalingFactor;
            _OFrameRate.TextRenderer.ColorText = Color.Gold;
            _OFrameRate.TextRenderer.TextAlign = ContentAlignment.TopLeft;
            _OFrameRate.TextRenderer.Renderer = System.Drawing.Text.TextRenderingHint.AntiAlias;

            _OFrameRate.ImageFilter = DXObject.TImageFilter.Point;
            _OFrameRate.State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;
            _OFrameRate.PixelVisibilityMode = DXObject.TPixelVisibilityMode.Invisible;
            _OFrameRate.Width = 200 * DXGame.GUIScalingFactor;

            _OFrameRate.Z = int.MaxValue;
            _OFrameRate._Z = int.MaxValue;
        }

        private void UpdateFrameRateLabelObject()
        {
            if (ShowFrameRate)
            {
                if (Scene.Render_Iteration % 10 == 0)
                {
                    _OFrameRate.Text = Scene.FrameRateLabel;
                    _OFrameRate.Create(_OFrameRate.Width);
                    if (this._OFrameRate.Scene != this.Scene)
                    {
                        _OFrameRate.RemoveFromParent();
                        Scene.AddObject(_OFrameRate);
                    }
                }
                if (Scene.Render_Iteration % 300 == 0)
                    DXHelper_GC.Collect(false);
            }
            else
            {
                DXScene.FrameRateLabelType = DXScene.TFrameRateLabel.None;
                _OFrameRate.RemoveFromScene();
            }
        }

        public void Run(DXPlatform platform, DXScreenParameters screenParametes = null)
        {
            this.Platform = platform;
            platform.GameWindow = this;

            if (screenParametes == null)
                screenParametes = platform.GetCurrentScreenParameters(0);

            UpdateOldScreenParameters(screenParametes);

            ScreenParameters = screenParametes;

            DXLog.Write("Run - Platform Run");
            platform.Run(screenParametes);
        }
        public IntPtr RunAsControl(DXPlatform platform)
        {
            if (!platform.SupportsRenderingAsChildControl)
                throw new NotSupportedException("The selected platform does not support rendering in child controls.");

            RenderAsControl = true;
            Init(platform, new DXScreenParameters_Window(new Rectangle(0, 0, 100, 100), (float?)null));
            Show();
            return platform.RunAsControl();
        }

        public void SetScreenParameters(DXScreenParameters parameters)
        {
            DXHelper_Console.Debug_WriteLine("SetScreenParameters: " + parameters.ToString());

            if (parameters is DXScreenParameters_Window)
            {
                if (!this.Platform.SupportsRenderingAsWindow)
                    throw new NotSupportedException("The selected platform does not support rendering in child controls.");
            }

            UpdateOldScreenParameters(parameters);
            DXScreenParameters lastParameters = ScreenParameters;

            ScreenParameters = parameters;
            Platform.OnScreenParametersChanged();
        }

        private void UpdateOldScreenParameters(DXScreenParameters parameters)
        {
            if (parameters is DXScreenParameters_FullScreen)
                _LastFullScreenParameters = parameters as DXScreenParameters_FullScreen;
            else
                _LastWindowScreenParameters = parameters as DXScreenParameters_Window;
        }

        protected virtual void OnCreate()
        {
        }

        internal void Load()
        {
            StartScene((DXObject)null);
            LoadPhysics();
            if (_OAccesibility == null)
                _OAccesibility = new DXObject("ACCESIBILITY", DXImage.FromColor(Color.BlueViolet));
            OnLoad();
        }
        protected abstract void OnLoad();

        public void Show()
        {
            DXLog.Write("Run - Start");

            if (DXScreenParameters.Current is DXScreenParameters_Window && !RenderAsControl)
            {
                if (!DXPlatform.Current.SupportsRenderingAsWindow)
                    throw new NotSupportedException("The selected platform does not support rendering in child controls.");
            }
            DXLog.Write("Run - Init");

            DXScene.ScreenParametersChanged = false;

            CreateFrameRateLabelObject();

            DXAtlas.Quality = DXGame.Current.Configuration.TextureQuality;
            if (IsInDesigner)
                DXAtlas.Quality = DXAtlasQualityType.HQ;

            if (Platform.GetRenderer().MaxTextureSize.Width == 4096 && DXAtlas.Quality != DXAtlasQualityType.LQ)
            {
                DXAtlas.Quality = DXAtlasQualityType.LQ;
                DXGame.Current.Configuration.TextureQuality = DXAtlasQualityType.LQ;
                DXGame.Current.SaveConfiguration();
            }
            if (Platform.GetRenderer().MaxTextureSize.Width == 8192 && DXAtlas.Quality == DXAtlasQualityType.LQ)
            {
                DXAtlas.Quality = DXAtlasQualityType.MQ;
                DXGame.Current.Configuration.TextureQuality = DXAtlasQualityType.MQ;
                DXGame.Current.SaveConfiguration();
            }

            // Load Auto Systems
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types = null;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    try
                    {
                        types = ex.Types.Where(t => t != null).ToArray();
                    }
                    catch (Exception e)
                        when (IsDebuggerAttached == false)
                    {
                        DXLog.Write("DXGame - Show - ReflectionTypeLoadException Types for " + a.FullName + ".", e);
                        continue;
                    }
                }
                catch (Exception e)
                    when (IsDebuggerAttached == false)
                {
                    DXLog.Write("DXGame - Show - Loading Systems Types for " + a.FullName + ".", e);
                    continue;
                }

                foreach (Type t in types)
                {
                    if (t.GetInterfaces().Contains(typeof(IDXSystem)))
                    {
                        DXAutoSystem autoSystem = new DXAutoSystem(Activator.CreateInstance(t) as IDXSystem);
                        _AutoSystems.Add(autoSystem);
                    }
                }
            }
            foreach (DXAutoSystem a in _AutoSystems)
                a.Load(true);


            OnCreate();

            DXLog.Write("Run - Load");
            this.Load();

            DXLog.Write("DXGame - Show");

            OnShow();
        }

        protected virtual void OnShow()
        {
        }
        public bool Disposing { get;private set; }

        public void Dispose()
        {
            try
            {
                if (Disposing)
                    return;

                Disposing = true;

                OnDispose();

                DXSoundSystem.Dispose();

                this._AllowUpdateEntityList = false;
                WaitForGameLogic();

                for (int n = this._Systems.Count - 1; n >= 0; n--)
                {
                    if (n >= _Systems.Count)
                        continue;

                    if (this._Systems[n] != null)
                        this._Systems[n].Dispose();
                }

                _ComponentsPerType.Clear();
                _EntitiesPerType.Clear();
                _Entities.Clear();

                if (Scene != null)
                {
                    Scene.Clear(true);
                    Scene = null;
                }
                if (Platform != null)
                {
                    Platform.Dispose();
                    Platform = null;
                }
            }
            catch
                when (IsDebuggerAttached == false)
            {
            }
            finally
            {
                // Hard cut!
                System.Environment.Exit(0);
            }
        }
        protected virtual void OnDispose()
        {
            double sum = (_TotalTimeInRender + _TotalTimeInLogic + _TotalTimeInPathFinding + _TotalTimeInPhysics);
            Console.WriteLine("_TotalTimeInRender: " + (_TotalTimeInRender / sum).ToString("P2"));
            Console.WriteLine("_TotalTimeInLogic: " + (_TotalTimeInLogic / sum).ToString("P2"));
            Console.WriteLine("_TotalTimeInPhysics: " + (_TotalTimeInPhysics / sum).ToString("P2"));
            Console.WriteLine("_TotalTimeInPathFinding: " + (_TotalTimeInPathFinding / sum).ToString("P2"));
        }

        public double GameTime
        {
            get { return _GameTime; }
            set
            {
                _GameTime = value;
                GameTimeInt = (int)value;
            }
        }
        public double GameSpeed
        {
            get { return _GameSpeed; }
            set
            {
                _GameSpeed = Math.Max(0, value);
            }
        }
        public int GameTimeInt { get; private set; }
        public int GameElapsedTimeInt { get; private set; }
        public int GameTimeInSeconds
        {
            get
            {
                return GameTimeInt / MsPerSecond;
            }
        }
        public void SetGameTime(double gameTime)
        {
            double s = GameSpeed;
            Paused = true;
            GameTime = gameTime;
            GameSpeed = s;
        }

        public double PhysicsThreadUsage
        {
            get
            {
                return 1d - ((double)_TimePhysicsSleep / 83.33333333333333);
            }
        }

        public bool Paused
        {
            get
            {
                return GameSpeed <= 0;
            }
            set
            {
                if (value == true)
                {
                    GameSpeed = 0;
                    WaitForGameLogic();
                    DXPhysicWorld.Wait();
                }
                else
                    GameSpeed = 1;
            }
        }

        internal double _PhysicsSpeedFactor = 1;
        public float _MaxGameSpeed = 1;
        private double _GameSpeed = 1;
        public DXScreenParameters ScreenParameters { get; private set; }
        public DXScreenParameters_FullScreen _LastFullScreenParameters { get; private set; }
        public DXScreenParameters_Window _LastWindowScreenParameters { get; private set; }
        public bool ShowFrameRate { get; set; }
        public bool RenderAsControl { get; private set; }
        public bool IsFullScreen
        {
            get
            {
                return (ScreenParameters is DXScreenParameters_FullScreen);
            }
        }
        public bool IsFirstFrame { get;  set; }
        public virtual Type ConfigurationClass
        {
            get { return typeof(DXGameConfiguration); }
        }
        public virtual string ConfigurationFolder
        {
            get
            {
                return "";
            }
        }
        public virtual string ConfigurationName
        {
            get
            {
                return this.GetType().Name + ".cfg";
            }
        }

        public virtual string ErrorReportName
        {
            get
            {
                return "ErrorReport.txt";
            }
        }

        public virtual string ErrorScreenshotName
        {
            get
            {
                return "ErrorScreenshot.jpg";
            }
        }

        public string ConfigurationFileName { get { return Path.Combine(ConfigurationFolder, ConfigurationName); } }

        public string ErrorReportFileName { get { return Path.Combine(ConfigurationFolder, ErrorReportName); } }

        public string ErrorScreenshotFileName { get { return Path.Combine(ConfigurationFolder, ErrorScreenshotName); } }
        public DXGameConfiguration Configuration
        {
            get
            {
                try
                {
                    if (_Configuration != null)
                        return _Configuration;
                    else
                    {
                        if (File.Exists(ConfigurationFileName))
                        {
                            try
                            {
                                _Configuration = (DXGameConfiguration)SharpSerializer.DeserializeFromFileXML(ConfigurationFileName);
                                if (_Configuration.GetType() != ConfigurationClass)
                                {
                                    _Configuration = (DXGameConfiguration)Activator.CreateInstance(ConfigurationClass);
                                    SaveConfiguration();
                                }
                            }
                            catch
                            {
                                _Configuration = (DXGameConfiguration)Activator.CreateInstance(ConfigurationClass);
                                SaveConfiguration();
                            }
                            return _Configuration;
                        }
                        else
                        {
                            _Configuration = (DXGameConfiguration)Activator.CreateInstance(ConfigurationClass);
                            SaveConfiguration();
                            return _Configuration;
                        }
                    }
                }
                catch
                    when (IsDebuggerAttached == false)
                {
                    _Configuration = (DXGameConfiguration)Activator.CreateInstance(ConfigurationClass);
                    SaveConfiguration();
                    return _Configuration;
                }
            }
        }
        public void SaveConfiguration()
        {
            if (_Configuration == null)
                return;
            try
            {
                SharpSerializer.SerializeToFileXML(_Configuration, ConfigurationFileName);
            }
            catch
                when (IsDebuggerAttached == false)
            {
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsFrameSceneModule(int iteration)
        {
            return Scene.Render_Iteration % iteration == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsFrameIAModule(int iteration)
        {
            iteration = Math.Max(1, iteration >> 1);
            return this.IAIterationInt % iteration == 0;
        }

        internal void StartFrame()
        {
            _TimeStartFrame = DXHelper_Environment.Ticks;

            CurrentFrameIAFactor = DXMath.Limit(0, GameSpeed * (_TimeStartFrame - LastTimeIAUpdate) / IAInterval, 1);
            CurrentFrameIAFactorF = (float)CurrentFrameIAFactor;

            ProcessInputEvents(true);

            UpdateObjectCursor(DXMouseState.Current.Position);
        }

        protected virtual void OnSetCamera()
        {
        }

        private RectangleF _CameraScaleFactorClipping = new RectangleF(0f, 0f, 1f, 1f);
        private List<List<DXEntity>> _EntitiesPerThreadToUpdateSceneObject = new List<List<DXEntity>>();

        public RectangleF CameraScaleFactorClipping
        {
            get { return _CameraScaleFactorClipping; }
            set
            {
                _CameraScaleFactorClipping = value;
            }
        }
        internal void SetCamera()
        {
            this.OnSetCamera();
            LockSystems.EnterReadLock();
            for (int n = 0; n < this._Systems.Count; n++)
            {
                var system = this._Systems[n];
                if (system.Enabled)
                    system.OnSetCamera();
            }
            LockSystems.ExitReadLock();

            WaitForGameLogic();

            ProcessStartFrameForViewHelpers();

            OnStartFrame();
            LockSystems.EnterReadLock();
            foreach (DXSystem s in Systems)
            {
                if (s.Enabled)
                    s.OnStartFrame();
            }
            LockSystems.ExitReadLock();

            _TimeStartRender = DXHelper_Environment.Ticks;

            lock (SyncLogic)
            {
                var scene = DXScene.Current;
                DXEntity.CameraAreaX = scene._CameraArea.X - 1; // -1  needed to prevent delays in entities appearing when borders of screen are traversed.
                DXEntity.CameraAreaY = scene._CameraArea.Y - 1; // -1  needed to prevent delays in entities appearing when borders of screen are traversed.
                DXEntity.CameraAreaRight = scene._CameraArea.Right + 2; // +2  needed to prevent delays in entities appearing when borders of screen are traversed.
                DXEntity.CameraAreaBottom = scene._CameraArea.Bottom + 2; // +2 needed to prevent delays in entities appearing when borders of screen are traversed.

                DXWorldGrid.UpdateVisibleCells(DXScene.Current._CameraArea.Scale(_CameraScaleFactorClipping), 2);

                // Update entities Scene Object
                if (_EntitiesPerThreadToUpdateSceneObject.Count == 0)
                    for (int i = 0; i < DXHelper_Task.NCores; i++)
                        _EntitiesPerThreadToUpdateSceneObject.Add(new List<DXEntity>());

                DXHelper_Task.For(0, _Entities.Count, (a, b, nThread) =>
                {
                    var entitiesToUpdate = _EntitiesPerThreadToUpdateSceneObject[nThread];

                    DXEntity e = null;
                    for (int n = a; n < b; n++)
                    {
                        try
                        {
                            e = _Entities[n];

                            if (e.CheckSceneObjectVisibility() == false)
                                continue;
                        }
                        catch
                            when (!IsDebuggerAttached)
                        {
                            continue;
                        }

                        // Update SceneObject Parallel
                        e.UpdateSceneObjectParallel();

                        entitiesToUpdate.Add(e);
                    }
                }, 200);

                for (int n = _EntitiesPerThreadToUpdateSceneObject.Count - 1; n >= 0; n--)
                {
                    var entitiesToUpdate = _EntitiesPerThreadToUpdateSceneObject[n];
                    for (int n2 = entitiesToUpdate.Count - 1; n2 >= 0; n2--)
                    {
                        // Update SceneObject Sequential
                        entitiesToUpdate[n2].UpdateSceneObject();
                    }
                    entitiesToUpdate.Clear();
                }
            }

            if (!IsInDesigner)
                UpdateGameLogic();
        }

        internal void FinishFrame()
        {
            ProcessFinishFrameForViewHelpers();

            InputState.Mouse.Wheel = 0;

            OnFinishFrame();
            LockSystems.EnterReadLock();
            for (int n = 0; n < this._Systems.Count; n++)
            {
                var system = this._Systems[n];
                if (system.Enabled)
                    system.OnFinishFrame();
            }
            LockSystems.ExitReadLock();

            _TimeFinishFrame = DXHelper_Environment.Ticks;
            _TimeElapsedInFrame = _TimeFinishFrame - _TimeStartFrame;
            _TotalTimeInRender += _TimeFinishFrame - _TimeStartRender;
            int frameStampI = (int)DXHelper_Environment.Ticks;
            var lapseMS = 5000;
            if (frameStampI - _TimeLastThreadUsage > lapseMS)
            {
                lock (SyncUsage)
                {
                    this._TimeLastThreadUsage = frameStampI;
                    this._ThreadLogicUsage = _TotalTimeInLogic / lapseMS;
                    this._ThreadRenderUsage = _TotalTimeInRender / lapseMS;
                    this._ThreadPathfindingUsage = _TotalTimeInPathFinding / lapseMS;
                    this._ThreadPhysicsUsage = _TotalTimeInPhysics / lapseMS;

                    _TotalTimeInPhysics = 0;
                    _TotalTimeInRender = 0;
                    _TotalTimeInPathFinding = 0;
                    _TotalTimeInLogic = 0;
                }
            }

            if (DXWorldGrid.NPathsComputed > 0)
                DXHelper_Console.Debug_WriteLine("NPathsComputed: " + DXWorldGrid.NPathsComputed + " Pending:" + DXWorldGrid.PendingPathfindingCount);

            DXWorldGrid.NPathsComputed = 0;

            IsFirstFrame = false;

            ProcessInputEvents(false);
        }

        private bool _ForceUpdateObjectCursor = false;

        public void OnRender()
        {
            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - OnRender");

            if (Scene == null)
                return;

            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - OnStartFrame");

            StartFrame();

            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - PostMethods_OnStartFrame");
            PostMethods_OnStartFrame.ExecuteAll();

            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - RenderFrame");

            RenderFrame();

            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - FinishFrame");

            FinishFrame();

            if (!_LogOnRenderDone)
                DXLog.Write("DXGame - PostMethods_OnFinishFrame");

            PostMethods_OnFinishFrame.ExecuteAll();

            _LogOnRenderDone = true;
        }

        private void RenderFrame()
        {
            if (Scene == null)
                return;

            UpdateFrameRateLabelObject();
            var screenParametersFullScreen = ScreenParameters as DXScreenParameters_FullScreen;
            Scene.RenderScene();

            if (!UseObjectCursors)
            {
                var mcm = DXPlatform.Current.GetCursorManager();
                if (mcm.SupportNativeCursors)
                    mcm.SetNativeCursor(Cursor);
            }
        }

        public void StartScene(DXObject rootObject)
        {
            this.Scene = new DXScene();
            Scene.Init(this.Platform.GetRenderer(), rootObject);
        }
        public void StartScene(DXImage rootObjectImage)
        {
            DXObject o = new DXObject("ROOT", rootObjectImage);
            this.StartScene(o);
        }
        public void StartScene(DXImage rootObjectImage, SizeF size)
        {
            DXObject o = new DXObject("ROOT", rootObjectImage);
            o.Size = size;
            this.StartScene(o);
        }

        public void FinishScene()
        {
            if (Scene == null)
                return;
            DXHelper_Console.Debug_WriteLine("DXGameWindow - FinishScene");
            Scene.Clear(true);
            Scene = null;
        }

        public Bitmap CaptureScreen(Size? size = null)
        {
            DXHelper_Environment.BeginTickCounting();

            Bitmap b;
            try
            {
                b = Platform.GetRenderer().CaptureScreen(size);
            }
            catch (Exception e)
                when (IsDebuggerAttached == false)
            {
                DXHelper_Console.Debug_WriteLine("DXGameWindow - CaptureScreen: " + e.Message);
                if (size == null)
                    b = DXHelper_Image.RectBitmap(DXScene.WindowSize, Color.Black);
                else
                    b = DXHelper_Image.RectBitmap(size.Value, Color.Black);
            }
            DXHelper_Environment.ShowTickCount("DXGameWindow - Capture Screen");
            return b;
        }

        public bool IsDrawingThread
        {
            get
            {
                return Thread.CurrentThread.ManagedThreadId == IDThreadDrawing;
            }
        }

        public void InvokeOnFinishFrame(Action a)
        {
            this.PostMethods_OnFinishFrame.Invoke(a);
        }

        public void InvokeOnStartFrame(Action a)
        {
            this.PostMethods_OnStartFrame.Invoke(a);
        }

        public DXPostMethodManager PostMethods_OnStartFrame = new DXPostMethodManager();
        public DXPostMethodManager PostMethods_OnFinishFrame = new DXPostMethodManager();

        internal void NotifyWorldCreated()
        {
            OnWorldCreated();
            for (int n = 0; n < this._Systems.Count; n++)
            {
                var system = this._Systems[n];
                if (system.Enabled)
                    system.OnWorldCreated();
            }
        }
        protected void OnWorldCreated()
        {
        }

        internal void NotifyWorldAddedToScene()
        {
            OnWorldAddedToScene();
            for (int n = 0; n < this._Systems.Count; n++)
            {
                var system = this._Systems[n];
                if (system.Enabled)
                    system.OnWorldAddedToScene();
            }
        }
        protected void OnWorldAddedToScene()
        {
        }

        internal void NotifyWorldRemovedFromScene()
        {
            OnWorldRemovedFromScene();
            for (int n = 0; n < this._Systems.Count; n++)
            {
                var system = this._Systems[n];
                if (system.Enabled)
                    system.OnWorldRemovedFromScene();
            }
        }
        protected void OnWorldRemovedFromScene()
        {
        }
        public bool ViewPhysics { get; set; }
        public bool ViewAccesibility { get; set; }
        public TViewObjects ViewObjects { get; set; } = TViewObjects.Full;

        private void ProcessStartFrameForViewHelpers()
        {
            if (ViewPhysics)
            {
                if (BodiesDrawn == null)
                    BodiesDrawn = new Dictionary<DXPhysicBody, DXObject>();

                List<DXPhysicBody> bodies = null;
                lock (DXPhysicWorld.Sync)
                {
                    bodies = DXPhysicWorld.Bodies.ToList();
                    foreach (DXPhysicBody body in bodies)
                    {
                        DXObject o = null;
                        BodiesDrawn.TryGetValue(body, out o);
                        if (o == null)
                        {
                            o = new DXObject();

                            if (body.Shape == DXPhysicalShape.Circle)
                                o.Image = _ImagePhysicCircle;
                            else
                                o.Image = _ImagePhysicRectangle;

                            DXIsometricGridObject.Current.IsometricMiddle.AddObject(o);
                            BodiesDrawn.Add(body, o);
                            o.Opacity = 0.5f;
                            o.ImageFilter = DXObject.TImageFilter.Point;
                        }

                        o.Size = body.PhysicSize;
                        o.Center = body.PhysicPosition;
                        o.Z = 100000;
                    }
                    var toRemove = BodiesDrawn.Keys.Where(b => !bodies.Contains(b)).ToList();
                    foreach (var b in toRemove)
                    {
                        BodiesDrawn[b].RemoveFromScene();
                        BodiesDrawn.Remove(b);
                    }
                }
            }
            else
            {
                if (BodiesDrawn != null)
                {
                    foreach (DXObject o in BodiesDrawn.Values)
                        o.RemoveFromScene();
                    BodiesDrawn = null;
                }
            }

            if (_LastViewObjects != ViewObjects)
            {
                if (_LastViewObjects == TViewObjects.Full)
                {
                    Opacities.Clear();
                    foreach (DXEntity e in Entities)
                        Opacities.Add(e, e.SceneObject.Opacity);
                }
                foreach (DXEntity e in Entities)
                {
                    if (ViewObjects == TViewObjects.Full)
                        e.SceneObject.Opacity = Math.Min(e.SceneObject.Opacity, 1);
                    else
                    if (ViewObjects == TViewObjects.Semi)
                        e.SceneObject.Opacity = Math.Min(e.SceneObject.Opacity, .5f);
                    else
                    if (ViewObjects == TViewObjects.Hidden)
                        e.SceneObject.Opacity = Math.Min(e.SceneObject.Opacity, 0);
                }
                if (ViewObjects == TViewObjects.Full)
                {
                    foreach (DXEntity e in Entities)
                    {
                        float o;
                        if (!Opacities.TryGetValue(e, out o)) o = 1;
                        e.SceneObject.Opacity = o;
                    }
                }

                _LastViewObjects = ViewObjects;
            }

            if (ViewAccesibility && DXWorldGrid.Initialized)
            {
                if (_OAccesibility.Scene == null)
                {
                    _OAccesibility.RemoveFromParent();
                    DXIsometricGridObject.Current.IsometricMiddle.AddObject(_OAccesibility);
                }
                _OAccesibility.Area = DXIsometricGridObject.Current.IsometricMiddle.InnerArea;
                _OAccesibility.Z = 0;

                if (_BMPAccesibility == null)
                    _BMPAccesibility = new Bitmap(DXIsometricGridObject.Current.NCells, DXIsometricGridObject.Current.NCells);
                else
                {
                    if (this._OAccesibility.Image.Width != DXIsometricGridObject.Current.NCells)
                    {
                        this._OAccesibility.Image.Dispose();
                        _BMPAccesibility = new Bitmap(DXIsometricGridObject.Current.NCells, DXIsometricGridObject.Current.NCells);
                    }

                    var gr = Graphics.FromImage(_BMPAccesibility);
                    gr.Clear(Color.Transparent);
                    for (int line = 0; line < DXIsometricGridObject.Current.NCells; line++)
                    {
                        for (int column = 0; column < DXIsometricGridObject.Current.NCells; column++)
                        {
                            if (DXWorldGrid.IsCellAvailable(1, column, line) == false)
                                _BMPAccesibility.SetPixel(column, line, Color.DarkBlue);
                        }
                    }
                    gr.Dispose();
                }
                _OAccesibility.Image = (DXImage)_BMPAccesibility;
                _OAccesibility.Image.UnloadFromGPU();
                _OAccesibility.Image.LoadInGPU();
                _OAccesibility.ImageFilter = DXObject.TImageFilter.Point;

            }
            else
            {
                _OAccesibility.RemoveFromScene();
            }
        }

        private Dictionary<DXEntity, float> Opacities = new Dictionary<DXEntity, float>();

        private void ProcessFinishFrameForViewHelpers()
        {
        }

        bool _AllowUpdateEntityList = true;
        internal List<DXEntity> _Entities = new List<DXEntity>();
        public IEnumerable<DXEntity> Entities
        {
            get
            {
                return _Entities;
            }
        }

        internal List<DXSystem> _Systems = new List<DXSystem>();
        public IEnumerable<DXSystem> Systems
        {
            get
            {
                return _Systems;
            }
        }

        public IEnumerable<DXEntity> EntitiesOfTemplates
        {
            get
            {
                return DXProject.Current.EntityTemplates.Values.Select(t => t.Entity);
            }
        }

        Dictionary<ulong, DXEntity> _EntitiesByID = new Dictionary<ulong, DXEntity>();
        Dictionary<Type, HashSet<DXEntity>> _EntitiesPerType = new Dictionary<Type, HashSet<DXEntity>>();
        Dictionary<Type, HashSet<DXComponent>> _ComponentsPerType = new Dictionary<Type, HashSet<DXComponent>>();

        internal void AddEntityToList(DXEntity entity)
        {
            if (!_AllowUpdateEntityList)
                return;

            lock (DXGame.SyncLogic)
            {
                if (entity.ID == 0)
                {
                    if (IsDebuggerAttached)
                        throw new Exception("Entity ID is Zero!");
                    entity.ID = DXGuid.New();
                    DXLog.Write("Entity ID is Zero for: " + entity.ToString());
                }
                try
                {
                    _EntitiesByID.Add(entity.ID, entity);
                }
                catch
                {
                    if (IsDebuggerAttached)
                    {
                        Debugger.Break();
                        var m = _EntitiesByID[entity.ID];
                    }
                    entity.ID = DXGuid.New();
                }

                entity._Index = _Entities.Count;
                _Entities.Add(entity);

                var t = entity.GetType();
                while (t != typeof(DXEntity))
                {
                    HashSet<DXEntity> l = null;
                    if (!_EntitiesPerType.TryGetValue(t, out l))
                    {
                        l = new HashSet<DXEntity>();
                        _EntitiesPerType.Add(t, l);
                    }
                    l.Add(entity);
                    t = t.BaseType;
                }
            }
        }
        internal void RemoveEntityFromList(DXEntity entity)
        {
            if (!_AllowUpdateEntityList)
                return;

            if (entity._Index < 0)
                return;

            lock (DXGame.SyncLogic)
            {
                _EntitiesByID.Remove(entity.ID);

                // Remove from _Entities searching down from its index (independent of its actual position in the collection)
                for (int n = Math.Min(_Entities.Count - 1, entity._Index); n >= 0; n--)
                {
                    if (_Entities[n] == entity)
                    {
                        _Entities.RemoveAt(n);
                        entity._Index = -1;
                        break;
                    }
                }

                var t = entity.GetType();
                while (t != typeof(DXEntity))
                {
                    HashSet<DXEntity> l = null;
                    if (_EntitiesPerType.TryGetValue(t, out l))
                        l.Remove(entity);
                    t = t.BaseType;
                }
            }
        }
        public IEnumerable<DXEntity> EntitiesOfType(Type type)
        {
            if (type == typeof(DXEntity))
                return _Entities;

            HashSet<DXEntity> l = null;
            if (!_EntitiesPerType.TryGetValue(type, out l))
            {
                l = new HashSet<DXEntity>();
                lock (DXGame.SyncLogic)
                {
                    _EntitiesPerType.Add(type, l);
                }
            }
            return l;
        }
        public IEnumerable<T> EntitiesOfType<T>() where T : DXEntity
        {
            if (typeof(T) == typeof(DXEntity))
                return _Entities.Cast<T>();

            HashSet<DXEntity> l = null;
            if (!_EntitiesPerType.TryGetValue(typeof(T), out l))
            {
                l = new HashSet<DXEntity>();
            }
            return l.Cast<T>();
        }
        public DXEntity GetEntityByID(ulong id)
        {
            DXEntity ret = null;
            _EntitiesByID.TryGetValue(id, out ret);
            return ret;
        }

        static Dictionary<Type, DXEntityTemplate> _TemplatePerEntityType = new Dictionary<Type, DXEntityTemplate>();
        public DXEntityTemplate GetTemplateFromEntityType(Type type)
        {
            DXEntityTemplate ret = null;
            if (!_TemplatePerEntityType.TryGetValue(type, out ret))
            {
                ret = DXProject.Current.EntityTemplates.Values.FirstOrDefault(t => t.Entity.GetType() == type);
                _TemplatePerEntityType.Add(type, ret);
            }
            return ret;
        }
        public DXEntity GetEntityFromType(Type type)
        {
            var template = GetTemplateFromEntityType(type);
            if (template == null)
                return null;
            return template.Entity;
        }
        public DXEntity GetEntityFromType(string type)
        {
            return EntitiesOfTemplates.FirstOrDefault(e => e.GetType().Name == type);
        }

        public IEnumerable<T> ComponentsOfType<T>() where T : DXComponent
        {
            HashSet<DXComponent> l = null;
            _ComponentsPerType.TryGetValue(typeof(T), out l);
            if (l != null)
                return l.Cast<T>();

            l = new HashSet<DXComponent>();
            lock (DXGame.SyncLogic)
            {
                _ComponentsPerType.Add(typeof(T), l);
            }
            return l.Cast<T>();
        }
        internal void AddComponentToList(DXComponent component)
        {
            if (!_AllowUpdateEntityList)
                return;

            lock (DXGame.SyncLogic)
            {
                HashSet<DXComponent> l = null;
                _ComponentsPerType.TryGetValue(component.GetType(), out l);
                if (l == null)
                    _ComponentsPerType.Add(component.GetType(), new HashSet<DXComponent>() { component });
                else
                    l.Add(component);
            }
        }
        internal void RemoveComponentFromList(DXComponent component)
        {
            if (!_AllowUpdateEntityList)
                return;

            lock (DXGame.SyncLogic)
            {
                HashSet<DXComponent> l = null;
                _ComponentsPerType.TryGetValue(component.GetType(), out l);
                if (l != null)
                    l.Remove(component);
            }
        }

        public T GetSystem<T>() where T : DXSystem
        {
            T result = default(T);
            LockSystems.EnterReadLock();
            foreach (DXSystem s in Systems)
            {
                if (s is T)
                {
                    result = (T)s;
                    break;
                }
            }
            LockSystems.ExitReadLock();
            return result;
        }

        public void ClearEntities()
        {
            lock (DXGame.SyncLogic)
            {
                _AllowUpdateEntityList = false;

                for (int n = _Entities.Count - 1; n >= 0; n--)
                {
                    this._Entities[n].Dispose();
                }

                _Entities.Clear();
                _EntitiesByID.Clear();
                _EntitiesPerType.Clear();
                _ComponentsPerType.Clear();
                _AllowUpdateEntityList = true;
            }
        }

        List<DXAutoSystem> _AutoSystems = new List<DXAutoSystem>();

        private void UpdateGameLogic()
        {
            if (LastGameTimeIAUpdate == 0)
                LastGameTimeIAUpdate = GameTime;

            _TaskLogic = Task.Factory.StartNew(() =>
            {
                lock (DXGame.SyncLogic)
                {
                    _TimeStartLogic = DXHelper_Environment.Ticks;

                    while (this.GameTime >= LastGameTimeIAUpdate + IAInterval)
                    {
                        LastGameTimeIAUpdate += IAInterval;

                        if (DXScene.Current == null)
                            continue;

                        if (!(DXScene.Current.RootObject is DXIsometricGridObject))
                            continue;

                        double logicUsageMS = DXHelper_Environment.Ticks;

                        LockSystems.EnterReadLock();
                        for (int n = 0; n < this._Systems.Count; n++)
                        {
                            var system = this._Systems[n];
                            if (system.Enabled)
                                system.OnStartUpdate();
                        }
                        LockSystems.ExitReadLock();

                        DXHelper_Task.For(0, _Entities.Count, (a, b) =>
                        {
                            for (int n = a; n < b; n++)
                            {
                                var e = _Entities[n];
                                if (e.Disposed) continue;
                                e.Update();
                            }
                        }, 100);

                        if (EventOnUpdate != null)
                            EventOnUpdate();

                        LockSystems.EnterReadLock();
                        for (int n = 0; n < this._Systems.Count; n++)
                        {
                            var system = this._Systems[n];
                            if (system.Enabled)
                                system.OnFinishUpdate();
                        }
                        LockSystems.ExitReadLock();

                        this.IAIteration++;
                        this.IAIterationInt++;

                        double now = DXHelper_Environment.Ticks;
                        LastTimeIAUpdate = now;

                        Current.IALogicUsageFactor = ((float)(now - logicUsageMS) * DXGame.IAUpdatesPerSecondF) / DXGame.MsPerSecondF;
                    }

                    _TotalTimeInLogic += DXHelper_Environment.Ticks - _TimeStartLogic;
                }
            });
        }
        double _TimeStartLogic;

        private void WaitForGameLogic()
        {
            if (_TaskLogic != null)
            {
                _TaskLogic.Wait();
                _TaskLogic = null;
            }
        }
        public bool IsIAIterationModule(int iteration)
        {
            return this.IAIterationInt % iteration == 0;
        }

        private bool _CancelPhysics;

        public void LoadPhysics()
        {
            _CancelPhysics = false;
            if (!DXPhysicWorld.Initialized)
                DXPhysicWorld.Init();

            double tickInterval = 2d;
            double nextTick = DXHelper_Environment.Ticks + tickInterval;

            int nGameTimeUpdates = 0;
            int nPhysicUpdates = 0;

            double _LastPhysicsUpdatedTime = 0;
            _ThreadPhysic = new Thread(() =>
            {
                IDThreadPhysics = Thread.CurrentThread.ManagedThreadId;

                while (_CancelPhysics == false)
                {
                    if (DXGame.Current.Disposing)
                        return;

                    double tickCount = DXHelper_Environment.Ticks;
                    while (tickCount < nextTick)
                    {
                        int sleepTime = (int)(nextTick - tickCount);
                        if (sleepTime > 0)
                            Thread.Sleep(sleepTime);
                        else
                            Thread.SpinWait(20);
                        tickCount = DXHelper_Environment.Ticks;
                    }
                    nextTick = (double)tickCount + tickInterval;

                    if (!Visible)
                        continue;

                    if (DXScene.Current == null)
                        continue;

                    if (!(DXScene.Current.RootObject is DXIsometricGridObject))
                        continue;

                    GameTime += GameSpeed * tickInterval;

                    int physicsUsageInt = nGameTimeUpdates++;
                    while (GameTime - DXPhysicWorld.LastTimeUpdatePhysics >= 83.33333333333333)
                    {
                        double physicsUsageMS = DXHelper_Environment.Ticks;

                        DXPhysicWorld.LastTimeUpdatePhysics += 83.33333333333333;
                        _LastPhysicsUpdatedTime = physicsUsageMS;
                        DXPhysicWorld.UpdateDefaultTime();
                        physicsUsageInt = nPhysicUpdates++;

                        double now = DXHelper_Environment.Ticks;

                        PhysicsUsageFactor = ((float)(now - physicsUsageMS) * 12f) / DXGame.MsPerSecondF;
                    }

                    if (DXScene.FrameRateLabelType != DXScene.TFrameRateLabel.None)
                    {
                        lock (DXGame.SyncUsage)
                        {
                            _TotalTimeInPhysics += DXHelper_Environment.Ticks - tickCount;
                        }
                    }
                }

                DXPhysicWorld.FinishPhysics();
            });
            _ThreadPhysic.Priority = ThreadPriority.AboveNormal;
            _ThreadPhysic.Start();
        }

        public void UnloadPhysics()
        {
            if (_ThreadPhysic == null)
                return;
            _CancelPhysics = true;
            _ThreadPhysic.Join();
            _ThreadPhysic = null;
        }
        private void UpdatePhysics()
        {
            _TimeStartFrame = DXHelper_Environment.Ticks;
        }

        public virtual void OnStartPhysics()
        {
        }
        public virtual void OnFinishPhysics()
        {
        }

        bool _Visible;
        public bool Visible
        {
            get { return _Visible; }
            set
            {
                if (_Visible == value)
                    return;
                _Visible = value;
                DXLog.Write("DXGame: Visible Changed to " + _Visible);
            }
        }
        bool _Focused;
        public bool Focused
        {
            get { return _Focused; }
            set
            {
                if (_Focused == value)
                    return;
                _Focused = value;
                DXLog.Write("DXGame: Focused Changed to " + _Focused);
            }
        }

        public static bool AltEnterSwitchEnabled { get; set; }
        public DXInputState InputState { get; set; }
        public DXInputState InputStateLastFrame { get; set; }
        public bool InputEnabled { get; set; } = true;
        internal List<DXObject> _ObjectsKeyboardInteractive = new List<DXObject>();
        DXObject _DraggedObject;
        public DXObject DraggedObject
        {
            get { return _DraggedObject; }
        }
        bool _Dragging;
        public bool IsMouseDragging
        {
            get { return _Dragging; }
        }
        int _PressedKeyFirstIntervalTime = 500;
        public int PressedKeyFirstIntervalTime
        {
            get { return _PressedKeyFirstIntervalTime; }
            set { _PressedKeyFirstIntervalTime = value; }
        }
        int _PressedKeyNextIntervalTime = 50;
        public int PressedKeyNextIntervalTime
        {
            get { return _PressedKeyNextIntervalTime; }
            set { _PressedKeyNextIntervalTime = value; }
        }
        int _DoubleClickThresholdTime = 500;
        public int DoubleClickTime
        {
            get { return _DoubleClickThresholdTime; }
            set { _DoubleClickThresholdTime = value; }
        }
        public double LastTimeUserInteraction { get; private set; }

        //Mouse interactivity
        public bool EnableMouseEvents { get; set; }
        public bool SpecialKeysEnabled { get; set; }
        public bool AllowMouseChangeCamera { get; set; }
        DXObject _CurrentObjectUnderMouse;
        DXObject _CurrentObjectLeftUpClicked;
        DXObject _CurrentObjectRightUpClicked;
        DXObject _CurrentObjectLeftDownClicked;
        DXObject _CurrentObjectRightDownClicked;
        PointF _LastRightClickPosition;
        PointF _LastLeftClickPosition;

        Point _LastMouseMovePosition;
        DXObject _LastMouseObject;
        DXObject _MouseDownObject;
        int _PreviousClickTime;
        double _LastTimeKeyDown;
        double _LastTimeKeyPressed;
        Point _LastMouseDownPosition;
        public DXObject CurrentObjectUnderMouse
        {
            get { return _CurrentObjectUnderMouse; }
        }
        public DXObject CurrentObjectRightUpClicked
        {
            get { return _CurrentObjectRightUpClicked; }
        }
        public DXObject CurrentObjectLeftUpClicked
        {
            get { return _CurrentObjectLeftUpClicked; }
        }
        public DXObject CurrentObjectLeftDownClicked
        {
            get { return _CurrentObjectLeftDownClicked; }
        }
        public DXObject CurrentObjectRightDownClicked
        {
            get { return _CurrentObjectRightDownClicked; }
        }

        static DXKeys[] _DXKeys_Values = null;
        static DXGamepadState.TButton[] _GamepadButton_Values = null;
        static DXMouseState.TButton[] _MouseButton_Values = null;

        public void ProcessInputEvents(bool firstTimeInFrame)
        {
            if (!Focused)
                return;
            if (!InputEnabled)
                return;

            InputStateLastFrame.CopyFrom(InputState);
            InputState.Reset();

            Platform.ReadInputState(InputState);

            double lastTimeMS = DXHelper_Environment.Ticks;

            var i = InputState;
            var ilf = InputStateLastFrame;

            var mi = ilf.Mouse;
            var i_mouseIn = ScreenParameters.ViewArea.Contains(i.Mouse.Position);
            var i_mouseInOld = ScreenParameters.ViewArea.Contains(ilf.Mouse.Position);
            if (i_mouseInOld == true && i_mouseIn == false) ProcessMouseLeave();
            if (i_mouseInOld == false && i_mouseIn == true) ProcessMouseEnter();

            if (_MouseButton_Values == null)
                _MouseButton_Values = Enum.GetValues(typeof(DXMouseState.TButton)).Cast<DXMouseState.TButton>().ToArray();

            foreach (DXMouseState.TButton button in _MouseButton_Values)
            {
                bool stateNew = i.Mouse.Buttons.Contains(button);
                bool stateOld = ilf.Mouse.Buttons.Contains(button);
                if (stateNew == true && stateOld == false) ProcessMouseDown(button, i.Mouse.Position);
                if (stateNew == false && stateOld == true) ProcessMouseUp(button, i.Mouse.Position);
            }

            if (i.Mouse.Position != ilf.Mouse.Position) ProcessMouseMove(i.Mouse.Position);
            if (i.Mouse.Wheel != 0) ProcessMouseWheel(i.Mouse.Wheel);


            if (_DXKeys_Values == null)
                _DXKeys_Values = Enum.GetValues(typeof(DXKeys)).Cast<DXKeys>().OrderBy(k => k.ToString()).Distinct().ToArray();

            var I = i.Keys;
            var O = ilf.Keys;
            if (I.Count > 0 || O.Count > 0)
            {
                for (int n = 0; n < _DXKeys_Values.Length; n++)
                {
                    DXKeys key = _DXKeys_Values[n];
                    bool stateNew = I.Contains(key);
                    bool stateOld = O.Contains(key);

                    if (stateNew == true && stateOld == false) ProcessKeyDown(key);
                    if (stateNew == false && stateOld == true) ProcessKeyUp(key);
                    if (stateNew == true && stateOld == true) ProcessKeyContinuePressed(key);
                }
            }

            if (_GamepadButton_Values == null)
                _GamepadButton_Values = Enum.GetValues(typeof(DXGamepadState.TButton)).Cast<DXGamepadState.TButton>().ToArray();

            for (int nGamePad = 0; nGamePad < DXGame.MaxGamePads; nGamePad++)
            {
                if (i.Gamepads[nGamePad].IsConected == true && ilf.Gamepads[nGamePad].IsConected == false)
                    ProcessGamepadConnectionChanged(nGamePad, true);
                if (i.Gamepads[nGamePad].IsConected == false && ilf.Gamepads[nGamePad].IsConected == true)
                    ProcessGamepadConnectionChanged(nGamePad, false);
                var ip = i.Gamepads[nGamePad];
                var iflp = ilf.Gamepads[nGamePad];
                foreach (DXGamepadState.TButton button in _GamepadButton_Values)
                {

                    bool stateNew = ip[button].Pressed;
                    bool stateOld = iflp[button].Pressed;
                    if (stateNew == true && stateOld == false)
                    {
                        i.Gamepads[nGamePad][button].LastTimePressed = lastTimeMS;
                        i.Gamepads[nGamePad][button].NRepetitions = 0;

                        ProcessGamepadButtonDown(nGamePad, button);
                    }
                    if (stateNew == false && stateOld == true)
                    {
                        i.Gamepads[nGamePad][button].NRepetitions = 0;
                        ProcessGamepadButtonUp(nGamePad, button);
                    }

                    if (stateNew == true && stateOld == true)
                    {
                        if (_GamepadDelayFirstButtonPressedRepeat >= 0 &&
                            _GamepadDelayButtonPressedRepeat >= 0)
                        {
                            int timeToRepeat = _GamepadDelayButtonPressedRepeat;
                            if (i.Gamepads[nGamePad][button].NRepetitions == 0)
                                timeToRepeat = _GamepadDelayFirstButtonPressedRepeat;

                            if (lastTimeMS >= i.Gamepads[nGamePad][button].LastTimePressed + timeToRepeat)
                            {
                                i.Gamepads[nGamePad][button].LastTimePressed = lastTimeMS;
                                i.Gamepads[nGamePad][button].NRepetitions++;
                                ProcessGamepadButtonDown(nGamePad, button);
                            }
                        }
                    }
                }

                if (i.Gamepads[nGamePad].LAnalog != ilf.Gamepads[nGamePad].LAnalog)
                    ProcessGamepadAnalogPositionChanged(nGamePad, true, i.Gamepads[nGamePad].LAnalog);
                if (i.Gamepads[nGamePad].RAnalog != ilf.Gamepads[nGamePad].RAnalog)
                    ProcessGamepadAnalogPositionChanged(nGamePad, false, i.Gamepads[nGamePad].RAnalog);
                if (i.Gamepads[nGamePad].TriggerLeft != ilf.Gamepads[nGamePad].TriggerLeft)
                    ProcessGamepadTriggerPositionChanged(nGamePad, true, i.Gamepads[nGamePad].TriggerLeft);
                if (i.Gamepads[nGamePad].TriggerRight != ilf.Gamepads[nGamePad].TriggerRight)
                    ProcessGamepadTriggerPositionChanged(nGamePad, false, i.Gamepads[nGamePad].TriggerRight);
            }

            if (Platform.InputChar != null)
            {
                ProcessInputChar(Platform.InputChar.Value);
                Platform.InputChar = null;
            }

            UpdateObjectCursor(i.Mouse.Position);
        }
        int _GamepadDelayButtonPressedRepeat = 120;
        public int GamepadDelayButtonPressedRepeat
        {
            get { return _GamepadDelayButtonPressedRepeat; }
            set { _GamepadDelayButtonPressedRepeat = value; }
        }
        int _GamepadDelayFirstButtonPressedRepeat = 600;
        public int GamepadDelayFirstButtonPressedRepeat
        {
            get { return _GamepadDelayFirstButtonPressedRepeat; }
            set { _GamepadDelayFirstButtonPressedRepeat = value; }
        }
        protected virtual bool ProcessSpecialKeys_KeyUp(DXKeys key)
        {
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Control, false) && key == DXKeys.F1)
            {
                if (ShowFrameRate && DXScene.FrameRateLabelType == DXScene.TFrameRateLabel.FPS)
                {
                    DXScene.FrameRateLabelType = DXScene.TFrameRateLabel.Full;
                }
                else
                if (ShowFrameRate && DXScene.FrameRateLabelType == DXScene.TFrameRateLabel.Full)
                {
                    DXScene.FrameRateLabelType = DXScene.TFrameRateLabel.None;
                    ShowFrameRate = false;
                }
                else
                if (ShowFrameRate && DXScene.FrameRateLabelType == DXScene.TFrameRateLabel.None)
                {
                    ShowFrameRate = false;
                }
                else
                if (!ShowFrameRate)
                {
                    DXScene.FrameRateLabelType = DXScene.TFrameRateLabel.FPS;
                    ShowFrameRate = true;
                }
                InputState.Reset();
                return true;
            }

            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Control, false) && key == DXKeys.F2)
            {
                DXScene.GlobalSpeed = 1;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Control, false) && key == DXKeys.F4)
            {
                DXScene.GlobalSpeed *= 1.1f;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Control, false) && key == DXKeys.F3)
            {
                DXScene.GlobalSpeed /= 1.1f;
                InputState.Reset();
                return true;
            }

            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F1)
            {
                Scene.DefaultImageFilter = DXObject.TImageFilter.Point;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F2)
            {
                Scene.DefaultImageFilter = DXObject.TImageFilter.Linear;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F3)
            {
                Scene.DefaultImageFilter = DXObject.TImageFilter.Anisotropic;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F4)
            {
                System.Environment.Exit(0);
                InputState.Reset();
                return true;
            }
            if (key == DXKeys.Pause)
            {
                Scene.Paused = !Scene.Paused;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F5)
            {
                DXScene.VSyncEnabled = !DXScene.VSyncEnabled;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F6)
            {
                DXGame.Current.ViewPhysics = !DXGame.Current.ViewPhysics;
                InputState.Reset();
                return true;
            }
            if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.F7)
            {
                DXGame.Current.ViewAccesibility = !DXGame.Current.ViewAccesibility;
                InputState.Reset();
                return true;
            }

            if (AltEnterSwitchEnabled && DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) && key == DXKeys.Enter)
            {
                if (_LastWindowScreenParameters == null)
                    _LastWindowScreenParameters = new DXScreenParameters_Window(new Rectangle(100, 100, 600, 600), ScreenParameters.FixedAspectRatio);

                if (_LastFullScreenParameters == null)
                {
                    _LastFullScreenParameters = new DXScreenParameters_FullScreen(ScreenParameters.FixedAspectRatio);
                    _LastFullScreenParameters.SetDefault();
                }

                if (ScreenParameters is DXScreenParameters_FullScreen)
                    SetScreenParameters(_LastWindowScreenParameters);
                else
                    SetScreenParameters(_LastFullScreenParameters);

                InputState.Reset();
                return true;
            }

            return false;
        }
        private void ProcessFinishDragging(Point p, bool dragFinish = true)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;
            if (_Dragging)
            {
                _Dragging = false;
                if (_DraggedObject != null)
                {
                    if (dragFinish)
                        _DraggedObject.OnMouseDragFinish(p);
                    _DraggedObject = null;
                }
            }
        }
        private void ProcessMouseEnter()
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;
            OnMouseEnter();
        }
        private void ProcessMouseLeave()
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;
            OnMouseLeave();
        }

        public void ProcessMouseDown(DXMouseState.TButton button, Point position)
        {
            if (!ScreenParameters.ViewArea.Contains(position))
                return;
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            var t = (int)LastTimeUserInteraction;
            if (t - _PreviousClickTime <= _DoubleClickThresholdTime)
            {
                if (DXHelper_Point.Distance(_LastMouseDownPosition, position) < ScreenParameters.RenderArea.Width / 200)
                {
                    if (DXDebugOptions.InputEvents)
                        DXHelper_Console.Debug_WriteLine("DXViewer_DoubleClick");

                    if (!InputState.Mouse.LeftButtonPressed)
                        return;

                    var pd = DXHelper_Mouse.ViewerPosition;
                    ProcessFinishDragging(pd);

                    DXScene.UsePreviousFrameForComputing = true;
                    var o = Scene.VisibleObjectFromMouse(pd, false);
                    DXScene.UsePreviousFrameForComputing = false;

                    if (o != null && o.MouseClickInteractionEnabled && EnableMouseEvents)
                    {
                        ProcessMouseDoubleClick(position);
                        o.OnMouseDoubleClick();
                    }
                    t = 0;
                }
            }
            _LastMouseDownPosition = position;
            _PreviousClickTime = t;

            if (!OnMouseDown(button))
                return;

            ProcessFinishDragging(position);

            if (InputState.Mouse.RightButtonPressed)
                _LastRightClickPosition = position;

            if (InputState.Mouse.LeftButtonPressed)
            {
                _LastLeftClickPosition = position;

                DXObject currentEditObject = null;
                if (Editable &&
                    this.EnableMouseEvents &&
                DXHelper_Keyboard.IsKeyPressed(DXKeys.Shift, false) == false &&
                DXHelper_Keyboard.IsKeyPressed(DXKeys.Control, false) == false &&
                DXHelper_Keyboard.IsKeyPressed(DXKeys.Menu, false) == false &&
                DXHelper_Keyboard.IsKeyPressed(DXKeys.S, false) == false)
                {
                    DXScene.UsePreviousFrameForComputing = true;

                    var currentObjectFromMouse = Scene.VisibleObjectFromMouse(position, false);
                    DXScene.UsePreviousFrameForComputing = false;
                    if (currentObjectFromMouse == null || !(currentObjectFromMouse.Parent is OViewerEditingControl))
                    {
                        var objectsOfPixelList = Scene.VisibleObjectsFromPixel(position, false)
                                                      .Where(ob => this._EditableBlendModes.Contains(ob.BlendMode))
                                                      .ToList();

                        var hasEditingControl = objectsOfPixelList.Exists(ob => ob.Parent is OViewerEditingControl);
                        if (!hasEditingControl)
                        {
                            currentEditObject = objectsOfPixelList.Union(objectsOfPixelList.SelectMany(x => x.Ascendants)).Where(x => x.Editable)
                                .OrderByDescending(x => x._DrawPosition)
                                .ToList()
                                .FirstOrDefault();

                            if (currentEditObject == null)
                                currentEditObject = objectsOfPixelList.SelectMany(ob => ob.Ascendants).FirstOrDefault(ob => ob.Editable);

                            if (currentEditObject != null)
                            {
                                if (currentEditObject != _OEditingControl && !currentEditObject.Ascendants.Contains(this._OEditingControl))
                                    SetEditingObject(currentEditObject);
                            }
                            else
                            {
                                SetEditingObject(null);
                            }
                        }
                    }
                }
            }

            _DraggedObject = null;

            DXScene.UsePreviousFrameForComputing = true;
            var co = this.Scene.VisibleObjectFromMouse(position, false);
            DXScene.UsePreviousFrameForComputing = false;
            if (co != null)
            {
                var posO = Point.Round(co.PixelPointToObjectPoint(position, false));
                if (InputState.Mouse.LeftButtonPressed)
                    _CurrentObjectLeftDownClicked = co;
                else
                    if (InputState.Mouse.RightButtonPressed)
                    _CurrentObjectRightDownClicked = co;

                DXMouseEventArgs evt = new DXMouseEventArgs();
                evt.X = position.X;
                evt.Y = position.Y;
                if (InputState.Mouse.LeftButtonPressed)
                    evt.Button = DXMouseEventArgs.TButton.Left;
                else
                    if (InputState.Mouse.RightButtonPressed)
                    evt.Button = DXMouseEventArgs.TButton.Right;

                _MouseDownObject = co;

                if (this.EnableMouseEvents && co.MouseClickInteractionEnabled)
                    co.OnMouseDown(button);
            }
        }
        private void ProcessMouseUp(DXMouseState.TButton button, Point position)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            if (!OnMouseUp(button))
                return;

            if (_DraggedObject != null && _DraggedObject.Scene == null)
                _DraggedObject = null;

            if (_DraggedObject != null)
            {
                if (_DraggedObject.MouseDragEnabled && _Dragging && EnableMouseEvents)
                    _DraggedObject.OnMouseDragFinish(position);
                DXObject o = this.Scene.VisibleObjectsFromPixel(position, false)
                    .Where(ob => ob.AcceptDroppedObjects == true).FirstOrDefault();
                if (o != null && this.EnableMouseEvents)
                    o.OnMouseDragObjectDropped(_DraggedObject);
                _DraggedObject = null;
                _Dragging = false;
                _MouseDownObject = null;
                return;
            }

            if (InputStateLastFrame.Mouse.LeftButtonPressed || InputStateLastFrame.Mouse.RightButtonPressed)
            {
                if (_MouseDownObject != null)
                {
                    if (InputStateLastFrame.Mouse.LeftButtonPressed)
                        _CurrentObjectLeftUpClicked = _MouseDownObject;
                    else
                        if (InputStateLastFrame.Mouse.RightButtonPressed)
                        _CurrentObjectRightUpClicked = _MouseDownObject;

                    if (this.EnableMouseEvents)
                        _MouseDownObject.OnMouseUp(button);
                    _MouseDownObject = null;
                }
            }

            _MouseDownObject = null;
        }
        private void ProcessMouseMove(Point position)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            if (!OnMouseMove())
                return;

            _LastMouseMovePosition = position;

            if (this.AllowMouseChangeCamera && InputState.Mouse.RightButtonPressed)
            {
                var last = _LastRightClickPosition;
                var now = (PointF)position;

                var r = Scene.RootObject;
                var o1 = r.PixelPointToObjectPoint(_LastRightClickPosition, false);
                var o2 = r.PixelPointToObjectPoint(now, false);

                r.X += (o2.X - o1.X) * r.ScalingX;
                r.Y += (o2.Y - o1.Y) * r.ScalingY;

                _LastRightClickPosition = now;
            }
            else
            {
                if (Scene.CurrentObjectAtMouse != null && Scene.CurrentObjectAtMouse.MouseClickInteractionEnabled)
                    Scene.CurrentObjectAtMouse.OnMouseMove();

                if (InputState.Mouse.LeftButtonPressed)
                {
                    if (_Dragging)
                    {
                        if (_DraggedObject.Scene == null)
                            ProcessFinishDragging(position);
                        else
                        {
                            _DraggedObject.OnMouseDrag(Point.Round(_LastLeftClickPosition), position);
                            _LastLeftClickPosition = position;
                        }
                    }
                    else
                    {
                        if (_MouseDownObject != null && _MouseDownObject.MouseDragEnabled)
                        {
                            if (DXHelper_Point.Distance(_LastLeftClickPosition, position) > DXScene.ScreenArea.Width / 300)
                            {
                                _DraggedObject = _MouseDownObject;
                                _Dragging = true;
                                _DraggedObject.OnMouseDragBegin(Point.Truncate(_LastLeftClickPosition));
                            }
                        }
                    }
                }
                else
                {
                    this.ProcessFinishDragging(position);
                }
            }
        }
        private void ProcessMouseWheel(float deltaWheel)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            if (!OnMouseWheel(deltaWheel))
                return;

            var m = DXHelper_Mouse.ViewerPosition;

            DXScene.UsePreviousFrameForComputing = true;
            var o = Scene.VisibleObjectsFromPixel(InputState.Mouse.Position, false).FirstOrDefault(ob => ob.MouseWheelInteractionEnabled);
            DXScene.UsePreviousFrameForComputing = false;
            if (o != null && this.EnableMouseEvents)
            {
                o.OnMouseWheel(deltaWheel);
                return;
            }

            if (!this.AllowMouseChangeCamera)
                return;

            float factor = 1.3f;
            if (deltaWheel < 0)
                factor = 1 / factor;

            DXObjectState prevState = (DXObjectState)Scene.RootObject.State.Clone();

            var c = Scene.CameraCenter;
            var area = Scene.CameraArea;
            area.Width /= factor;
            area.Height /= factor;
            Scene.CameraArea = area;
            Scene.CameraCenter = c;

            DXObjectState actualState = (DXObjectState)Scene.RootObject.State.Clone();
            Scene.RootObject.Animation = new DXAnimation();
            var clip = Scene.RootObject.Animation.NewClip("CAMARA_ZOOM", false, false);

            Scene.RootObject.State = prevState;
            clip.Transitions.Add(DXTransition.FromObjectState(actualState, 100));
        }
        private void ProcessMouseDoubleClick(Point position)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            OnMouseDoubleClick();
        }

        private void ProcessKeyDown(DXKeys key)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;
            _LastTimeKeyDown = LastTimeUserInteraction;

            bool handled = false;
            foreach (DXObject o in this._ObjectsKeyboardInteractive)
            {
                if (o.OnKeyDown(key))
                {
                    handled = true;
                    break;
                }
            }
            if (!handled)
                OnKeyDown(key);

            ProcessKeyPressed(key);
        }
        private void ProcessKeyPressed(DXKeys key)
        {
            _LastTimeKeyPressed = DXHelper_Environment.Ticks;
            foreach (DXObject o in this._ObjectsKeyboardInteractive)
            {
                if (o.OnKeyPressed(key))
                    return;
            }
            OnKeyPressed(key);
        }
        private void ProcessKeyContinuePressed(DXKeys key)
        {
            var t = DXHelper_Environment.Ticks;
            if (t < _LastTimeKeyDown + _PressedKeyFirstIntervalTime)
                return;

            if (t < _LastTimeKeyPressed + _PressedKeyNextIntervalTime)
                return;

            ProcessKeyPressed(key);
        }
        private void ProcessKeyUp(DXKeys key)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;
            _LastTimeKeyDown = LastTimeUserInteraction;

            if (SpecialKeysEnabled && ProcessSpecialKeys_KeyUp(key))
                return;

            foreach (DXObject o in this._ObjectsKeyboardInteractive)
            {
                if (o.OnKeyUp(key))
                    return;
            }
            LockSystems.EnterReadLock();
            foreach (DXSystem s in Systems)
            {
                if (s.Enabled && s.OnKeyUp(key))
                {
                    LockSystems.ExitReadLock();
                    return;
                }
            }
            LockSystems.ExitReadLock();
            OnKeyUp(key);
        }

        private void ProcessGamepadConnectionChanged(int nGamePad, bool connected)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            OnGamepadConnectionChanged(nGamePad, connected);
        }
        private void ProcessGamepadButtonDown(int nGamePad, DXGamepadState.TButton button)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            OnGamepadButtonDown(nGamePad, button);

            var o = Scene.Objects.Where(ob => ob.GamepadInteractionEnabled).OrderByDescending(ob => ob._DrawPosition).FirstOrDefault();
            if (o != null)
                o.OnGamepadButtonDown(nGamePad, button);
        }
        private void ProcessGamepadButtonUp(int nGamePad, DXGamepadState.TButton button)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            var o = Scene.Objects.Where(ob => ob.GamepadInteractionEnabled).OrderByDescending(ob => ob._DrawPosition).FirstOrDefault();
            if (o != null)
                o.OnGamepadButtonUp(nGamePad, button);

            OnGamepadButtonUp(nGamePad, button);
        }
        private void ProcessGamepadAnalogPositionChanged(int nGamePad, bool left, PointF position)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            OnGamepadAnalogPositionChanged(nGamePad, left, position);
        }
        private void ProcessGamepadTriggerPositionChanged(int nGamePad, bool left, float value)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            OnGamepadTriggerPositionChanged(nGamePad, left, value);
        }

        private void ProcessInputChar(char character)
        {
            LastTimeUserInteraction = DXHelper_Environment.Ticks;

            foreach (DXObject o in _ObjectsKeyboardInteractive)
            {
                if (!o.OnInputChar(character))
                    return;
            }

            OnInputChar(character);
        }
        object _Cursor;
        public bool LockCursorOnScreenBounds { get; set; }
        public object Cursor
        {
            get { return _Cursor; }
            set
            {
                _Cursor = value;
                ChangeCursor(value, true);
            }
        }
        public object DefaultSceneCursor { get; set; }
        bool _CursorLocked;
        public bool CursorLocked
        {
            get { return _CursorLocked; }
            set { _CursorLocked = value; }
        }
        public bool CursorVisible
        {
            get
            {
                if (this.UseObjectCursors)
                    return DXObjectCursor.CursorVisible;
                return DXHelper_Cursor.IsVisible;
            }
            set
            {
                if (this.UseObjectCursors)
                    DXObjectCursor.CursorVisible = value;
                else
                {
                    if (value)
                        DXHelper_Cursor.Show();
                    else
                        DXHelper_Cursor.Hide();
                }
            }
        }
        public object CurrentCursor
        {
            get
            {
                if (UseObjectCursors)
                    return DXObjectCursor.CurrentCursor;
                return Cursor;
            }
        }
        public void ChangeCursor(object cursor, bool force = false)
        {
            if (force)
                _ForceUpdateObjectCursor = true;

            if (this.ScreenParameters.Bounds.Contains(InputState.Mouse.WindowPosition) == false && !IsFullScreen)
            {
                DXHelper_Cursor.Show();
                return;
            }

            if (UseObjectCursors)
                DXHelper_Cursor.Hide();

            {
                if(UseObjectCursors)
                {
                    if (cursor != null && (cursor is DXObjectCursor) == false)
                        throw new Exception("If UseObjectCursors == true then the Cursors must be DXObjectCursor");

                    var id = (cursor as DXObjectCursor)?.ID;
                    var ic = DXObjectCursor.CurrentCursor;
                    if (!this.CursorLocked || force)
                    {
                        if (cursor == null)
                        {
                            if (DefaultSceneCursor == null)
                                DXObjectCursor.CurrentCursor = null;
                            else
                                DXObjectCursor.CurrentCursor = DefaultSceneCursor as DXObjectCursor;
                        }
                        else
                        {
                            DXObjectCursor.CurrentCursor = (DXObjectCursor)cursor;
                        }
                    }
                }
                else
                {
                    var ic = _Cursor;
                    if (!this.CursorLocked || force)
                    {
                        if (cursor == null)
                        {
                            if (DefaultSceneCursor == null)
                                _Cursor = null;
                            else
                                _Cursor = DefaultSceneCursor;
                        }
                        else
                        {
                            _Cursor = cursor;
                        }

                        if (DXHelper_Environment.IsLinux && !DXHelper_Cursor.IsVisible)
                            _Cursor = DXHelper_Cursor.InvisibleCursor;
                        var cm = DXPlatform.Current.GetCursorManager();

                        cm.SetNativeCursor(_Cursor);
                    }
                }
            }
        }
        public bool UseObjectCursors;
        private void UpdateObjectCursor(Point location)
        {
            if (CursorLocked && _ForceUpdateObjectCursor == false)
            {
                if (UseObjectCursors)
                    DXObjectCursor.Update();
                return;
            }
            _ForceUpdateObjectCursor = false;
            DXScene.UsePreviousFrameForComputing = true;
            _CurrentObjectUnderMouse = Scene.CurrentObjectAtMouse;
            DXScene.UsePreviousFrameForComputing = false;

            if (_CurrentObjectUnderMouse != null)
            {
                if (EnableMouseEvents)
                    ChangeCursor(_CurrentObjectUnderMouse.Cursor);
            }
            else
                ChangeCursor(DefaultSceneCursor);

            if (UseObjectCursors)
                DXObjectCursor.Update();

            if (_CurrentObjectUnderMouse != _LastMouseObject)
            {
                var co = _CurrentObjectUnderMouse;
                var r = Scene.RootObject;
                if (_LastMouseObject != null && EnableMouseEvents)
                    _LastMouseObject.OnMouseLeave();
                if (_CurrentObjectUnderMouse == null)
                    _LastMouseObject = null;
                else
                {
                    _LastMouseObject = _CurrentObjectUnderMouse;
                    if (EnableMouseEvents)
                        _CurrentObjectUnderMouse.OnMouseEnter();
                }

                if (_Dragging && _DraggedObject != null && _DraggedObject.Scene == null)
                {
                    ProcessFinishDragging(new Point(), false);
                    return;
                }
            }
        }

        private class OViewerEditingControl : DXObject
        {
            static DXImage _BackgroundControl = (DXImage)DXHelper_Image.RectBitmap(new Size(10, 10), Color.White, Color.Black);
            static DXImage _BackgroundRotationControl = (DXImage)DXHelper_Image.CircleBitmap(new Size(10, 10), DXHelper_Image.TypeOfFill.Solid, Color.YellowGreen, Color.YellowGreen, DXHelper_Image.TypeOfBorder.Solid, Color.Black, Color.Black, 1);
            static DXImage _BackgroundMovControl = (DXImage)DXHelper_Image.CircleBitmap(new Size(18, 18), DXHelper_Image.TypeOfFill.Solid, Color.FromArgb(128, Color.LightCyan), Color.FromArgb(128, Color.LightCyan), DXHelper_Image.TypeOfBorder.Solid, Color.Black, Color.Black, 2);

            DXObject _OTC;
            DXObject _OTL;
            DXObject _OTR;
            DXObject _OCL;
            DXObject _OCR;
            DXObject _OBC;
            DXObject _OBL;
            DXObject _OBR;

            DXObject _OROT;
            DXObject _OMOV;
            private bool _AdjustToGrid;


            public bool AdjustToGrid
            {
                get { return _AdjustToGrid; }
                set
                {
                    _AdjustToGrid = value;
                }
            }
            private Size _GridSize = new Size(5, 5);

            public Size GridSize
            {
                get { return _GridSize; }
                set
                {
                    this._GridSize = value;
                }
            }

            public bool EditorObjectsToGrid { get; set; }

            public OViewerEditingControl()
            {
                ID = "OViewerEditingControl";
                State.Anchors = DXObjectState.TAnchor.All;

                MouseClickInteractionEnabled = true;
                MouseDragEnabled = true;
                PixelVisibilityMode = TPixelVisibilityMode.PixelImage;
                Image = DXImage.FromColor(Color.Transparent);
                ShaderEffect = new DXShaderEffect_Border(Color.Black, 2, DXShaderEffect_Border.TBorderUnit.InObjectPercentaje, DXShaderEffect_Border.TBorderType.Inside);
                InheritImageAttributes = false;
                Z = int.MaxValue;

                _OMOV = new DXObject("OViewerEditingControl_MOV", _BackgroundMovControl);
                _OMOV.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OMOV.MouseClickInteractionEnabled = true;
                _OMOV.MouseDragEnabled = true;
                _OMOV.Cursor = DXDefaultCursors.SizeAll;
                this.AddObject(_OMOV);
                _OMOV.Z = int.MaxValue;
                _OMOV.MouseDrag += _OMOV_MouseDrag;

                _OROT = new DXObject("OViewerEditingControl_ROT", _BackgroundRotationControl);
                _OROT.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OROT.MouseClickInteractionEnabled = true;
                _OROT.MouseDragEnabled = true;
                _OROT.Cursor = DXDefaultCursors.VSplit;

                this.AddObject(_OROT);
                _OROT.MouseDragBegin += (o, p) =>
                {
                    _PBeginDrag = p;
                    _BeginAngle = this.OTarget.Angle;
                };
                _OROT.MouseDragFinish += (o, p) =>
                {
                    _PBeginDrag = null;
                };
                _OROT.MouseDrag += (o, p1, p2) =>
                {
                    if (!_PBeginDrag.HasValue)
                        return;

                    var p1User = this.OTarget.PixelPointToObjectPoint(_PBeginDrag.Value, false);
                    var p2User = this.OTarget.PixelPointToObjectPoint(p2, false);

                    float realAngle = p2.X - _PBeginDrag.Value.X;

                    this.OTarget.Angle = _BeginAngle + realAngle;

                    if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Shift, false))
                        this.OTarget.Angle = 45 * (float)Math.Round(OTarget.Angle / 45f);
                };

                _OTC = new DXObject("OViewerEditingControl_OTC", _BackgroundControl);
                _OTC.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OTC.MouseClickInteractionEnabled = true;
                _OTC.MouseDragEnabled = true;
                _OTC.Cursor = DXDefaultCursors.SizeNS;

                this.AddObject(_OTC);
                _OTC.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OTC.MouseDrag += _OTC_MouseDrag;

                _OTL = new DXObject("OViewerEditingControl_OTL", _BackgroundControl);
                _OTL.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OTL.MouseClickInteractionEnabled = true;
                _OTL.MouseDragEnabled = true;
                _OTL.Cursor = DXDefaultCursors.SizeNWSE;
                this.AddObject(_OTL);
                _OTL.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OTL.MouseDrag += _OTL_MouseDrag;

                _OTR = new DXObject("OVirEditingControl_OTR", _BackgroundControl);
                _OTR.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OTR.MouseClickInteractionEnabled = true;
                _OTR.MouseDragEnabled = true;
                _OTR.Cursor = DXDefaultCursors.SizeNESW;
                this.AddObject(_OTR);
                _OTR.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OTR.MouseDrag += _OTR_MouseDrag;

                _OCL = new DXObject("OViewerEditingControl_OCL", _BackgroundControl);
                _OCL.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OCL.MouseClickInteractionEnabled = true;
                _OCL.MouseDragEnabled = true;
                _OCL.Cursor = DXDefaultCursors.SizeWE;
                this.AddObject(_OCL);
                _OCL.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OCL.MouseDrag += _OCL_MouseDrag;

                _OCR = new DXObject("OViewerEditingControl_OCR", _BackgroundControl);
                _OCR.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OCR.MouseClickInteractionEnabled = true;
                _OCR.MouseDragEnabled = true;
                _OCR.Cursor = DXDefaultCursors.SizeWE;
                this.AddObject(_OCR);
                _OCR.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OCR.MouseDrag += _OCR_MouseDrag;

                _OBL = new DXObject("OViewerEditingControl_OBL", _BackgroundControl);
                _OBL.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OBL.MouseClickInteractionEnabled = true;
                _OBL.MouseDragEnabled = true;
                _OBL.Cursor = DXDefaultCursors.SizeNESW;
                this.AddObject(_OBL);
                _OBL.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OBL.MouseDrag += _OBL_MouseDrag;

                _OBR = new DXObject("OViewerEditingControl_OBR", _BackgroundControl);
                _OBR.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OBR.MouseClickInteractionEnabled = true;
                _OBR.MouseDragEnabled = true;
                this.AddObject(_OBR);
                _OBR.Cursor = DXDefaultCursors.SizeNWSE;
                _OBR.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OBR.MouseDrag += _OBR_MouseDrag;

                _OBC = new DXObject("OViewerEditingControl_OBC", _BackgroundControl);
                _OBC.State.AreaStyle = DXObjectState.TAreaStyle.CenterInParentCoordinates_SizeInPixels;
                _OBC.MouseClickInteractionEnabled = true;
                _OBC.MouseDragEnabled = true;
                _OBC.Cursor = DXDefaultCursors.SizeNS;
                this.AddObject(_OBC);
                _OBC.MouseDragFinish += (o, p1) =>
                {
                    CorrectArea(this.OTarget);
                };
                _OBC.MouseDrag += _OBC_MouseDrag;
            }
            private void _OMOV_MouseDrag(DXObject o, Point p1, Point p2)
            {
                if (OTarget == null)
                    return;

                if (IsIsometricEntity)
                {
                    if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                    {
                        PointF p1S;
                        PointF p2S;

                        p1S = OTarget.PixelPointToObjectPoint(p1, false);
                        p2S = OTarget.PixelPointToObjectPoint(p2, false);

                        OTarget.Entity.X += (p2S.X - p1S.X);
                        OTarget.Entity.Y += (p2S.Y - p1S.Y);
                    }
                    else
                    {
                        float xChange = (p2.X - p1.X) / OTarget.WorldScalingX;

                        float yChange = (p2.Y - p1.Y) / OTarget.WorldScalingY;

                        PointF p1S;
                        PointF p2S;

                        p1S = DXWorldGrid.WorldPointFromScenePoint(p1);

                        p2S = DXWorldGrid.WorldPointFromScenePoint(p2);

                        OTarget.Entity.Position = new PointF(OTarget.Entity.Position.X + (p2S.X - p1S.X) / OTarget.WorldScalingX, OTarget.Entity.Position.Y + (p2S.Y - p1S.Y) / OTarget.WorldScalingY);
                    }

                    return;
                }

                OTarget.Center = new PointF(OTarget.Center.X + (p2.X - p1.X) / OTarget.WorldScalingX, OTarget.Center.Y + (p2.Y - p1.Y) / OTarget.WorldScalingY);

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            private void _OTC_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float w = xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    float h = 0;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(w) > Math.Abs(h))
                            h = w * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            w = h * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepAspectRatio)
                    {
                        OTarget.Entity.Height += w * 2;
                        OTarget.Entity.Width += w * 2;
                        return;
                    }
                    else
                    {
                        OTarget.Entity.Height += w;
                        OTarget.Entity.Y -= w / 2;
                    }
                }


                float w2 = OTarget.Width;
                float h2 = OTarget.Height;
                if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Shift, false))
                {
                    OTarget.X += (yChange) * w2 / h2 / 2;
                    OTarget.Width -= (yChange) * w2 / h2;
                }

                OTarget.Y += yChange;
                OTarget.Height -= yChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            private void _OTL_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    float f2 = -xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f1) > Math.Abs(f2))
                            f2 = f1 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f1 = f2 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepCenter)
                    {
                        OTarget.Entity.Height += f1 * 2;
                        OTarget.Entity.Width += f2 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f1;
                        OTarget.Entity.Width += f2;
                        OTarget.Entity.Y -= f1 / 2;
                        OTarget.Entity.X -= f2 / 2;
                    }
                    return;
                }

                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    if (Math.Abs(yChange) > Math.Abs(xChange))
                        xChange = yChange * w / h;
                    else
                        yChange = xChange * h / w;
                }

                OTarget.Height -= yChange;
                OTarget.Y += yChange;
                OTarget.Width -= xChange;
                OTarget.X += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            private void _OTR_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                float w = OTarget.Width;
                float h = OTarget.Height;

                if (IsIsometricEntity)
                {
                    float f1 = xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    float f2 = xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f1) > Math.Abs(f2))
                            f2 = f1 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f1 = f2 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepCenter)
                    {
                        OTarget.Entity.Height += f1 * 2;
                        OTarget.Entity.Width += f2 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f1;
                        OTarget.Entity.Width += f2;
                        OTarget.Entity.Y -= f1 / 2;
                        OTarget.Entity.X += f2 / 2;
                    }
                    return;
                }

                if (KeepAspectRatio)
                {
                    if (Math.Abs(yChange) > Math.Abs(xChange))
                        xChange = -yChange * w / h;
                    else
                        yChange = -xChange * h / w;
                }
                OTarget.Height -= yChange;
                OTarget.Y += yChange;

                OTarget.Width += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            private void _OCL_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = -xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    float f2 = 0;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f2) > Math.Abs(f1))
                            f1 = f2 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f2 = f1 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepAspectRatio)
                    {
                        OTarget.Entity.Height += f2 * 2;
                        OTarget.Entity.Width += f1 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f2;
                        OTarget.Entity.Width += f1;
                        OTarget.Entity.Y -= f2 / 2;
                        OTarget.Entity.X -= f1 / 2;
                    }
                }

                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    OTarget.Y += (xChange) * h / w / 2;
                    OTarget.Height -= (xChange) * h / w;
                }

                OTarget.Width -= xChange;
                OTarget.X += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            private void _OCR_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    float f2 = 0;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f2) > Math.Abs(f1))
                            f1 = f2 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f2 = f1 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepAspectRatio)
                    {
                        OTarget.Entity.Height += f2 * 2;
                        OTarget.Entity.Width += f1 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f2;
                        OTarget.Entity.Width += f1;
                        OTarget.Entity.Y += f2 / 2;
                        OTarget.Entity.X += f1 / 2;
                    }
                }

                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    OTarget.Y -= (xChange) * h / w / 2;
                    OTarget.Height += (xChange) * h / w;
                }
                OTarget.Width += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;

            }
            private void _OBL_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = -xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    float f2 = -xChange / ((float)Math.Sqrt(2)) - yChange / 1;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f1) > Math.Abs(f2))
                            f2 = f1 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f1 = f2 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepCenter)
                    {
                        OTarget.Entity.Height += f1 * 2;
                        OTarget.Entity.Width += f2 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f1;
                        OTarget.Entity.Width += f2;
                        OTarget.Entity.Y += f1 / 2;
                        OTarget.Entity.X -= f2 / 2;
                    }
                    return;
                }
                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    if (Math.Abs(yChange) > Math.Abs(xChange))
                        xChange = -yChange * w / h;
                    else
                        yChange = -xChange * h / w;
                }

                OTarget.Height += yChange;
                OTarget.Width -= xChange;
                OTarget.X += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }

            private void _OBR_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = -xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    float f2 = xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f1) > Math.Abs(f2))
                            f2 = f1 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f1 = f2 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepCenter)
                    {
                        OTarget.Entity.Height += f1 * 2;
                        OTarget.Entity.Width += f2 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f1;
                        OTarget.Entity.Width += f2;
                        OTarget.Entity.Y += f1 / 2;
                        OTarget.Entity.X += f2 / 2;
                    }
                    return;
                }

                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    if (Math.Abs(yChange) > Math.Abs(xChange))
                        xChange = yChange * w / h;
                    else
                        yChange = xChange * h / w;
                }
                OTarget.Height += yChange;
                OTarget.Width += xChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;

            }
            private void _OBC_MouseDrag(DXObject o, Point p1, Point p2)
            {
                var p1S = OTarget.PixelPointToObjectPoint(p1, false);
                var p2S = OTarget.PixelPointToObjectPoint(p2, false);
                if (IsIsometricEntity && OTarget.Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    p1S = OTarget.Parent.Parent.PixelPointToObjectPoint(p1, false);
                    p2S = OTarget.Parent.Parent.PixelPointToObjectPoint(p2, false);
                }

                float xChange = p2S.X - p1S.X;
                float yChange = p2S.Y - p1S.Y;

                if (IsIsometricEntity)
                {
                    float f1 = -xChange / ((float)Math.Sqrt(2)) + yChange / 1;
                    float f2 = 0;
                    if (KeepAspectRatio)
                    {
                        if (Math.Abs(f1) > Math.Abs(f2))
                            f2 = f1 * OTarget.Entity.Width / OTarget.Entity.Height;
                        else
                            f1 = f2 * OTarget.Entity.Height / OTarget.Entity.Width;
                    }
                    if (KeepAspectRatio)
                    {
                        OTarget.Entity.Height += f1 * 2;
                        OTarget.Entity.Width += f2 * 2;
                    }
                    else
                    {
                        OTarget.Entity.Height += f1;
                        OTarget.Entity.Width += f2;
                        OTarget.Entity.Y += f1 / 2;
                        OTarget.Entity.X += f2 / 2;
                    }
                }

                float w = OTarget.Width;
                float h = OTarget.Height;
                if (KeepAspectRatio)
                {
                    OTarget.X -= (yChange) * w / h / 2;
                    OTarget.Width += (yChange) * w / h;
                }
                OTarget.Height += yChange;

                if (Is2DEntity)
                    OTarget.Entity.Area = OTarget.Area;
            }
            bool KeepCenter
            {
                get
                {
                    return false;
                }
            }
            bool KeepAspectRatio
            {
                get
                {
                    if (DXHelper_Keyboard.IsKeyPressed(DXKeys.Shift, false) ||
                        (OTarget != null && OTarget.Entity != null && OTarget.Entity.Template != null && OTarget.Entity.Template.KeepAspectRatio == true)
                        )
                        return true;
                    return false;
                }
            }
            bool IsIsometricEntity
            {
                get
                {
                    return (OTarget != null && OTarget.Entity != null && OTarget.Entity.Template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Isometric);
                }
            }
            bool Is2DEntity
            {
                get
                {
                    return (OTarget != null && OTarget.Entity != null && OTarget.Entity.Template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Free2D);
                }
            }
            private void CorrectArea(DXObject o)
            {
                if (o.Width < 0)
                {
                    o.FlipX = !o.FlipX;
                    o.X += o.Width;
                    o.Width = -o.Width;

                }
                if (o.Height < 0)
                {
                    o.FlipY = !o.FlipY;
                    o.Y += o.Height;
                    o.Height = -o.Height;
                }
            }

            protected override void OnSceneAdded()
            {
                Scene.EventPreRender += OnPreRender;
            }
            protected override void OnSceneRemoved()
            {
                Scene.EventPreRender -= OnPreRender;
            }
            protected void OnPreRender()
            {
                if (!Visible)
                    return;
                if (IsIsometricEntity)
                {
                    Angle = 0;
                    Area = OTarget.Entity.Area;

                    _OROT.Cursor = DXDefaultCursors.VSplit;
                    _OBC.Cursor = DXDefaultCursors.SizeNESW;
                    _OTC.Cursor = DXDefaultCursors.SizeNESW;
                    _OBL.Cursor = DXDefaultCursors.SizeWE;
                    _OTL.Cursor = DXDefaultCursors.SizeNS;
                    _OBR.Cursor = DXDefaultCursors.SizeNS;
                    _OTR.Cursor = DXDefaultCursors.SizeWE;
                    _OCL.Cursor = DXDefaultCursors.SizeNWSE;
                    _OCR.Cursor = DXDefaultCursors.SizeNWSE;
                    _OBC.Angle = 45;
                    _OTC.Angle = 45;
                    _OBL.Angle = 45;
                    _OTL.Angle = 45;
                    _OBR.Angle = 45;
                    _OTR.Angle = 45;
                    _OCL.Angle = 45;
                    _OCR.Angle = 45;
                    return;
                }
                else
                {
                    _OROT.Cursor = DXDefaultCursors.VSplit;
                    _OBC.Cursor = DXDefaultCursors.SizeNS;
                    _OTC.Cursor = DXDefaultCursors.SizeNS;
                    _OBL.Cursor = DXDefaultCursors.SizeNESW;
                    _OTL.Cursor = DXDefaultCursors.SizeNWSE;
                    _OBR.Cursor = DXDefaultCursors.SizeNWSE;
                    _OTR.Cursor = DXDefaultCursors.SizeNESW;
                    _OCL.Cursor = DXDefaultCursors.SizeWE;
                    _OCR.Cursor = DXDefaultCursors.SizeWE;

                    _OBC.Angle = 0;
                    _OTC.Angle = 0;
                    _OBL.Angle = 0;
                    _OTL.Angle = 0;
                    _OBR.Angle = 0;
                    _OTR.Angle = 0;
                    _OCL.Angle = 0;
                    _OCR.Angle = 0;
                }

                _Iteration++;

                if (AdjustToGrid && _Iteration % 40 == 0 && DXHelper_Mouse.IsAnyButtonPressed == false)
                {
                    OTarget.Size = DXHelper_Size.RoundToMultipleOf(OTarget.Size, this.GridSize);
                    OTarget.Width = Math.Max(this.GridSize.Width, OTarget.Width);
                    OTarget.Height = Math.Max(this.GridSize.Height, OTarget.Height);

                    if (this.Angle == 0 || this.Angle == 180)
                        OTarget.Location = DXHelper_Point.RoundToMultipleOf(OTarget.Location, this.GridSize);
                    else
                    if (this.Angle == 90 || this.Angle == 270)
                    {
                        if ((((int)(OTarget.Height / this.GridSize.Height) % 2) == 0 && ((int)(OTarget.Width / this.GridSize.Width) % 2) == 1) || (((int)(OTarget.Height / this.GridSize.Height) % 2) == 1 && ((int)(OTarget.Width / this.GridSize.Width) % 2) == 0))
                        {
                            if (OTarget.X % this.GridSize.Width != this.GridSize.Width / 2 || OTarget.Y % this.GridSize.Height != this.GridSize.Height / 2)
                            {
                                var ps = OTarget.Location;
                                OTarget.Location = DXHelper_Point.RoundToMultipleOf(OTarget.Location, this.GridSize);
                                if (ps.X > OTarget.Location.X)
                                    OTarget.X += this.GridSize.Width / 2f;
                                else
                                    OTarget.X -= this.GridSize.Width / 2f;

                                if (ps.Y > OTarget.Location.Y)
                                    OTarget.Y += this.GridSize.Height / 2f;
                                else
                                    OTarget.Y -= this.GridSize.Height / 2f;
                            }
                        }
                        else
                            OTarget.Location = DXHelper_Point.RoundToMultipleOf(OTarget.Location, this.GridSize);
                    }
                }

                if (OTarget != null)
                {
                    Angle = OTarget.Angle;
                    Shear = OTarget.Shear;
                    Area = OTarget.Area;

                    DXMatrix3.M3_Copy(State._Matrix, OTarget.State.Matrix);

                    State.ModifiedGeometry = false;
                }
            }
            protected override void OnRender()
            {
                Editable = false;
                _OTC.Center = new PointF(InnerCenter.X, 0);
                _OTL.Center = new PointF(0, 0);
                _OTR.Center = new PointF(Width, 0);
                _OBC.Center = new PointF(InnerCenter.X, Height);
                _OBL.Center = new PointF(0, Height);
                _OBR.Center = new PointF(Width, Height);
                _OCL.Center = new PointF(0, InnerCenter.Y);
                _OCR.Center = new PointF(Width, InnerCenter.Y);

                _OMOV.Center = InnerCenter;

                _OROT.Center = _OTC.Center;
                _OROT.CenterY -= PixelPointToObjectPoint(new PointF(0, _OTC.PixelAreaCenter.Y + 20), false).Y;
            }

            public PointF? _PBeginDrag;
            float _BeginAngle;
            DXObject _OTarget;
            DXObjectState _OriginalState;
            public DXObject OTarget
            {
                get { return _OTarget; }
                set
                {
                    _OTarget = value;
                    if (_OTarget == null)
                    {
                        _OriginalState = null;
                        return;
                    }
                    _OriginalState = (DXObjectState)_OTarget.State.Clone();
                }
            }
            public void UndoChanges()
            {
                if (_OTarget == null)
                    return;
                _OTarget.State = (DXObjectState)this._OriginalState.Clone();
            }

            private ulong _Iteration;
        }

        public event Action<DXGame, DXObject> EditObjectChanged;
        bool _ObjectsToGrid;
        public bool EditorObjectsToGrid
        {
            get { return _ObjectsToGrid; }
            set
            {
                _ObjectsToGrid = value;
                if (_OEditingControl != null)
                    _OEditingControl.AdjustToGrid = value;
            }
        }

        public Size GridSize { get; set; }
        public bool Editable { get; set; }
        public bool ObjectsToGrid { get; set; }
        List<DXObject.TBlendMode> _EditableBlendModes = new List<DXObject.TBlendMode>();
        public List<DXObject.TBlendMode> EditableBlendModes
        {
            get { return _EditableBlendModes; }
            set { this._EditableBlendModes = value; }
        }
        OViewerEditingControl _OEditingControl;
        DXObject _EditObject;
        public DXObject EditObject
        {
            get { return _EditObject; }
            set { SetEditingObject(value); }
        }

        private void SetEditingObject(DXObject o)
        {
            if (o == null || !Editable || !o.Editable)
            {
                if (_OEditingControl != null)
                    Scene.RemoveObject(_OEditingControl);
                if (_EditObject != null)
                {
                    _EditObject = null;
                    this.OnEditObjectChanged(null);
                }
                return;
            }

            if (o != _EditObject)
            {
                _EditObject = o;
                this.OnEditObjectChanged(o);
            }

            if (_OEditingControl == null)
                _OEditingControl = new OViewerEditingControl();

            if (_OEditingControl.Scene != null)
                Scene.RemoveObject(_OEditingControl);

            _OEditingControl.OTarget = o;

            _OEditingControl.GridSize = GridSize;
            _OEditingControl.AdjustToGrid = ObjectsToGrid;

            _OEditingControl.RemoveFromParent();
            _OEditingControl.RemoveFromScene();

            if (o.Entity != null && o.Entity.Template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Isometric && this.Scene.RootObject is DXIsometricGridObject)
            {
                (this.Scene.RootObject as DXIsometricGridObject).IsometricTop.AddObject(_OEditingControl);
                _OEditingControl.Z = int.MaxValue;
            }
            else
                Scene.AddObject(_OEditingControl);
        }

        public void UndoChanges()
        {
            if (EditObject != null && _OEditingControl != null)
                _OEditingControl.UndoChanges();
        }
        protected virtual void OnEditObjectChanged(DXObject o)
        {
            if (this.EditObjectChanged != null)
                EditObjectChanged(this, o);
        }

        public virtual Action<DXObject> OnPostProcessingLevel
        {
            get
            {
                return null;
            }
        }

        //
        // Editor functions
        //
        public virtual void Editor_OnProjectSaving(DXProject project)
        {
        }
        public virtual void Editor_OnProjectSaved(DXProject project)
        {
        }
        public virtual void Editor_OnProjectLoaded(DXProject project)
        {
        }

        public virtual void Editor_OnLevelCleared(DXLevel level)
        {
        }
        public virtual void Editor_OnLevelSaving(DXLevel level)
        {
        }
        public virtual void Editor_OnLevelSaved(DXLevel level)
        {
        }
        public virtual void Editor_OnLevelCreated(DXLevel level)
        {
        }
        public virtual void Editor_OnLevelDeleted(DXLevel level)
        {
        }
        public virtual void Editor_OnLevelEdited(DXLevel level)
        {
        }
        public virtual void Editor_OnPaintersModeSelected(DXLevel level)
        {
        }


        public virtual DXLevelExtension Editor_CreateLevelExtension(DXLevel level)
        {
            return null;
        }
        public virtual List<DXLevelEditorPainter> Editor_GetPainters()
        {
            return null;
        }


    }
}
