/*
 * Abstract platform layer: a concrete subclass supplies the window, input reading, renderer,
 * sound, cursor, video, clipboard, monitor queries and message boxes. Current reaches it through
 * DXGame.Current and gives null when there is no game. Load creates the subclass from an assembly
 * file by reflection.
 */
using System;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Platform layer loaded by reflection; Current is the platform of DXGame.Current, null while
	/// there is no game.
	/// </summary>
	public abstract class DXPlatform
	{
		public enum TMessageBox
		{
			Information,
			Error,
			Warning,
		}

		public static DXPlatform Current
		{
			get
			{
				return DXGame.Current?.Platform;
			}
		}

		public static DXPlatform Load(string dxPlatformDLL = "DXPlatform_Desktop.dll", string platformName = null)
		{
			// Takes the first subclass of DXPlatform in the assembly, or the first whose type name
			// equals platformName. With no match, Activator.CreateInstance receives null and
			// throws ArgumentNullException. The chosen type needs a public parameterless
			// constructor.
			var platform = System.Reflection.Assembly.LoadFrom(dxPlatformDLL).GetTypes().Where(t => t.IsSubclassOf(typeof(DXPlatform)) && (platformName == null || platformName == t.Name)).FirstOrDefault();
			return (DXPlatform)Activator.CreateInstance(platform);
		}

		public DXGame GameWindow { get; internal set; }

		public abstract void Init(DXScreenParameters screenParameters);
		public abstract void Run(DXScreenParameters screenParameters);

		/// <summary>
		/// The game window is using a part of an external winform window acting like a game viewer, used by level editors.
		/// </summary>
		public virtual IntPtr RunAsControl()
		{
			throw new NotSupportedException();
		}

		public abstract void OnScreenParametersChanged();

		public abstract IntPtr WindowHandle { get; }

		public abstract string Name { get; }

		public abstract void ReadInputState(DXInputState state);

		public abstract void Dispose();

		public abstract bool SupportsRenderingAsChildControl { get; }

		public abstract bool SupportsRenderingAsWindow { get; }

		public abstract IDXRenderer GetRenderer();
		public abstract DXSoundPlayer GetSoundPlayer();
		public abstract IDXNativeCursorManager GetCursorManager();
		public abstract IDXVideo GetVideoInterface();
		public abstract int GetNMonitorsAvailable();
		public abstract string GetMonitorName(int n);
		public abstract string GetMonitorsInfo();
		public abstract Size GetMonitorResolution(int n);
		public abstract DXScreenParameters_FullScreen GetCurrentScreenParameters(int nScreen);
		public abstract IDXClipboardManager GetClipboardManager();

		public abstract Rectangle GetWindowClientArea();

		public abstract char? InputChar { get; set; }

		public virtual string GetTextForGamepadButton(DXGamepadState.TButton button)
		{
			// The four face buttons map to symbols; every other button falls back to its enum
			// name, so Start returns "Start" and L1 returns "L1".
			if (button == DXGamepadState.TButton.A)
			{
				return "×";
			}

			if (button == DXGamepadState.TButton.B)
			{
				return "○";
			}

			if (button == DXGamepadState.TButton.Y)
			{
				return "△";
			}

			if (button == DXGamepadState.TButton.X)
			{
				return "□";
			}

			return button.ToString();
		}

		public abstract void ConsoleWriteLine(string text, object[] parameters);
		public abstract void MessageBoxShowOK(TMessageBox type, string title, string text);
		public abstract bool MessageBoxShowYesNo(string title, string text);
		public abstract bool? MessageBoxShowYesNoCancel(string title, string text);
		public abstract bool MessageBoxAskForTextOKCancel(string title, string text, ref string editText);
		public abstract void MessageBoxStartTask(string title, string text);
		public abstract void MessageBoxFinishTask();
		public abstract void SetMousePosition(Point value);
	}
}
