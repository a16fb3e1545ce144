/*
 * Holds one frame's input snapshot: DXInputState gathers the pressed keys, a DXMouseState and one
 * DXGamepadState per gamepad slot. Its static Current and Last read DXGame.Current's InputState
 * and InputStateLastFrame, and DXMouseState.Current/Last and DXGamepadState.Current/Last (slot 0)
 * forward to them. Each CopyFrom copies into the receiver's own lists and button objects instead
 * of taking the source's, so one snapshot can be filled from another without the two sharing
 * storage. Gamepad buttons live in a list indexed by the integer value of TButton.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Represents the state of the mouse. Each time you update the state, Current gets this state
	/// </summary>
	public class DXMouseState
	{
		public static DXMouseState Current
		{
			get
			{
				return DXInputState.Current.Mouse;
			}
		}

		public static DXMouseState Last
		{
			get
			{
				return DXInputState.Last.Mouse;
			}
		}

		public enum TButton
		{
			Left,
			Right,
			Middle
		}

		/// <summary>
		/// Holds each mouse button that is down. LeftButtonPressed and RightButtonPressed only test
		/// membership, so a button counts as pressed whenever it appears at least once.
		/// </summary>
		public List<TButton> Buttons
		{
			get; set;
		}

		public float Wheel
		{
			get; set;
		}

		/// <summary>
		/// The point relative to client area
		/// </summary>
		public Point Position
		{
			get; set;
		}

		/// <summary>
		/// The point relative to window, add +RenderOffset.X (or Y) to convert from Position to WindowsPosition and vice-versa
		/// </summary>
		public Point WindowPosition
		{
			// Adds the render offset, which DXScreenParameters computes as half the gap between
			// Bounds and RenderArea. With 1920x1080 bounds and a 1440x1080 render area the offset
			// is (240, 0), so Position (100, 50) becomes (340, 50).
			get
			{
				Point screenOffset = DXScreenParameters.Current.RenderOffset;
				return new Point(Position.X + screenOffset.X, Position.Y + screenOffset.Y);
			}
		}

		public DXMouseState()
		{
			Buttons = new List<TButton>();
		}

		/// <summary>
		/// Only the buttons and the wheel are cleared; Position keeps its last value.
		/// </summary>
		public void Reset()
		{
			Buttons.Clear();
			Wheel = 0;
		}

		public bool LeftButtonPressed
		{
			get
			{
				return Buttons.Contains(TButton.Left);
			}
		}

		public bool RightButtonPressed
		{
			get
			{
				return Buttons.Contains(TButton.Right);
			}
		}

		internal void CopyFrom(DXMouseState state)
		{
			// Clears and refills the existing list rather than assigning state.Buttons, so the two
			// states never share one list.
			Buttons.Clear();
			Buttons.AddRange(state.Buttons);

			this.Position = state.Position;
			this.Wheel = state.Wheel;
		}
	}

	public class DXButtonState
	{
		double _LastTimePressed;
		public double LastTimePressed
		{
			get
			{
				return _LastTimePressed;
			}
			set
			{
				if (_LastTimePressed == value)
				{
					return;
				}
				_LastTimePressed = value;
			}
		}

		public bool Pressed
		{
			get; set;
		}

		public int NRepetitions
		{
			get; set;
		}

		public DXButtonState()
		{
		}

		public override string ToString()
		{
			// Formats Pressed, then the repetition count in parentheses, then the time, e.g. "True
			// (2) Time: 3.5".
			return Pressed.ToString() + " (" + NRepetitions + ") Time: " + _LastTimePressed;
		}

		public void CopyFrom(DXButtonState state)
		{
			Pressed = state.Pressed;
			LastTimePressed = state.LastTimePressed;
			NRepetitions = state.NRepetitions;
		}
	}

	public class DXGamepadState
	{

		public enum TButton
		{
			Up,
			Down,
			Left,
			Right,
			Home,
			Start,
			SelectBack,
			A,
			B,
			X,
			Y,
			LAnalog,
			RAnalog,
			L1,
			L2,
			R1,
			R2
		};

		public static DXGamepadState Current
		{
			get
			{
				return DXInputState.Current.Gamepad1;
			}
		}


		public static DXGamepadState Last
		{
			get
			{
				return DXInputState.Last.Gamepad1;
			}
		}

		/// <summary>
		/// A stick counts as active when the length VModule gives for it is at least this value;
		/// smaller readings are treated as rest.
		/// </summary>
		public static float MinAnalogDistance = 0.02f;
		public static float AnalogHalfDistance = 0.999f;
		/// <summary>
		/// Every TButton value in declaration order, 17 entries. Its Count sizes Buttons and bounds
		/// each loop over them, and because the values run from 0 to 16 the indexer can use
		/// (int)button as a list position.
		/// </summary>
		public static List<TButton> TButtonValues = (from TButton e in System.Enum.GetValues(typeof(TButton)) select e).ToList();
		public List<DXButtonState> Buttons
		{
			get; set;
		}

		public DXButtonState this[TButton button]
		{
			get
			{
				return this.Buttons[(int)button];
			}
		}

		/// <summary>
		/// LAnalog and RAnalog are backed by public fields so that Reset and CopyFrom can write the
		/// PointF structs directly. Setting X through the property would only change a returned
		/// copy, which C# rejects.
		/// </summary>
		public PointF _AnalogLeft, _AnalogRight;
		public PointF LAnalog
		{
			get
			{
				return _AnalogLeft;
			}
			set
			{
				_AnalogLeft = value;
			}
		}

		public PointF RAnalog
		{
			get
			{
				return _AnalogRight;
			}
			set
			{
				_AnalogRight = value;
			}
		}

		public float LAnalogDistance
		{
			get
			{
				return DXHelper_Point.VModule(LAnalog);
			}
		}

		public float RAnalogDistance
		{
			get
			{
				return DXHelper_Point.VModule(RAnalog);
			}
		}

		public bool IsLAnalogActive
		{
			get
			{
				return LAnalogDistance >= MinAnalogDistance;
			}
		}

		public bool IsRAnalogActive
		{
			get
			{
				return RAnalogDistance >= MinAnalogDistance;
			}
		}

		public float TriggerLeft
		{
			get; set;
		}

		public float TriggerRight
		{
			get; set;
		}

		public bool IsConected
		{
			get; set;
		}

		public void Reset()
		{
			// Only Pressed is cleared; LastTimePressed and NRepetitions of each button survive a
			// reset.
			for (int n = 0; n < TButtonValues.Count; n++)
			{
				this.Buttons[n].Pressed = false;
			}

			_AnalogLeft.X = 0;
			_AnalogLeft.Y = 0;
			_AnalogRight.X = 0;
			_AnalogRight.Y = 0;

			this.TriggerLeft = 0;
			this.TriggerRight = 0;
			this.IsConected = false;
		}

		public DXGamepadState()
		{
			// Adds one DXButtonState per TButton value in enum order, so Buttons[n] belongs to the
			// button whose value is n.
			this.Buttons = new List<DXButtonState>(TButtonValues.Count);

			for (int n = 0; n < TButtonValues.Count; n++)
			{
				this.Buttons.Add(new DXButtonState());
			}

			this.IsConected = false;
		}

		/// <summary>
		/// Copy this state from the state param
		/// </summary>
		/// <param name="state"></param>
		internal void CopyFrom(DXGamepadState state)
		{
			this._AnalogLeft = state._AnalogLeft;
			this._AnalogRight = state._AnalogRight;
			this.TriggerLeft = state.TriggerLeft;
			this.TriggerRight = state.TriggerRight;
			this.IsConected = state.IsConected;

			// Copies into this state's own DXButtonState objects, so references taken to them
			// earlier see the new values.
			for (int n = 0; n < TButtonValues.Count; n++)
			{
				this.Buttons[n].CopyFrom(state.Buttons[n]);
			}
		}

		public bool IsDigitalPadButton(TButton button)
		{
			return button == TButton.Down || button == TButton.Up || button == TButton.Left || button == TButton.Right;
		}
	}

	public class DXInputState
	{
		public static DXInputState Current
		{
			get
			{
				return DXGame.Current.InputState;
			}
		}

		public static DXInputState Last
		{
			get
			{
				return DXGame.Current.InputStateLastFrame;
			}
		}

		public List<DXKeys> Keys
		{
			get; set;
		}

		public DXMouseState Mouse
		{
			get; set;
		}


		/// <summary>
		/// Player gamepads
		/// </summary>
		public DXGamepadState[] Gamepads
		{
			get;
			private set;
		}

		public DXGamepadState Gamepad1
		{
			get
			{
				return Gamepads[0];
			}
		}

		public DXGamepadState Gamepad2
		{
			get
			{
				return Gamepads[1];
			}
		}

		public DXGamepadState Gamepad3
		{
			get
			{
				return Gamepads[2];
			}
		}

		public DXGamepadState Gamepad4
		{
			get
			{
				return Gamepads[3];
			}
		}

		/// <summary>
		/// Return if the key is pressed
		/// </summary>
		/// <param name="key">The key to analyze</param>
		/// <param name="remove">If true, remove the key if is pressed</param>
		/// <returns></returns>
		public bool IsKeyPressed(DXKeys key, bool remove = false)
		{
			// Mouse buttons are answered from Mouse, and remove is ignored for them.
			if (key == DXKeys.LButton)
				return Mouse.LeftButtonPressed;
			if (key == DXKeys.RButton)
				return Mouse.RightButtonPressed;
			// remove drops only one occurrence of the exact key. The modifier checks below still
			// run, so asking for Control while LControlKey is held returns true, even though
			// Contains(Control) was false and nothing was removed.
			bool pressed = Keys.Contains(key);
			if (remove)
				Keys.Remove(key);
			if (key == DXKeys.Control)
				pressed |= Keys.Contains(DXKeys.ControlKey) || Keys.Contains(DXKeys.LControlKey) || Keys.Contains(DXKeys.RControlKey);
			else if (key == DXKeys.Shift)
				pressed |= Keys.Contains(DXKeys.ShiftKey) || Keys.Contains(DXKeys.LShiftKey) || Keys.Contains(DXKeys.RShiftKey);
			else if (key == DXKeys.Menu)
				pressed |= Keys.Contains(DXKeys.LMenu) || Keys.Contains(DXKeys.RMenu);
			return pressed;
		}

		public bool AreKeysPressed(params DXKeys[] keys)
		{
			// Stops at the first key that is not pressed, and an empty argument list returns true.
			// Keys are never removed here.
			foreach (var key in keys)
			{
				if (!this.IsKeyPressed(key))
				{
					return false;
				}
			}

			return true;
		}

		public void ResetKeys()
		{
			Keys.Clear();
		}

		public DXInputState()
		{
			Keys = new List<DXKeys>();
			Mouse = new DXMouseState();
			// Creates one gamepad per slot up to DXGame.MaxGamePads; Gamepad1 to Gamepad4 read
			// slots 0 to 3 of this array.
			Gamepads = new DXGamepadState[DXGame.MaxGamePads];
			for (int n = 0; n < DXGame.MaxGamePads; n++)
			{
				Gamepads[n] = new DXGamepadState();
			}
		}

		public void Reset()
		{
			ResetKeys();
			Mouse.Reset();

			foreach (DXGamepadState gamePad in Gamepads)
			{
				gamePad.Reset();
			}
		}

		public void CopyFrom(DXInputState state)
		{
			Keys.Clear();
			Keys.AddRange(state.Keys);
			Mouse.CopyFrom(state.Mouse);

			// Pairs gamepads by slot index. Gamepads has a private setter and is only assigned in
			// the constructor, so both arrays have DXGame.MaxGamePads entries.
			for (int n = 0; n < Gamepads.Length; n++)
			{
				Gamepads[n].CopyFrom(state.Gamepads[n]);
			}
		}
	}
}
