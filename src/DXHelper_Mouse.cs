/*
 * Exposes mouse position and button state, reading them from the current input state and the
 * keyboard helper.
 */
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Mouse
    {
        public static Point ViewerPosition
        {
            get
            {
                return DXInputState.Current.Mouse.Position;
            }
            // Updates both the stored input state, which the getter reads, and the platform
            // pointer itself.
            set
            {
                DXInputState.Current.Mouse.Position = value;
                DXPlatform.Current.SetMousePosition(value);
            }
        }

        public static bool IsLeftButtonPressed
        {
            get
            {
                // Mouse buttons are queried as keys through the keyboard helper.
                return DXHelper_Keyboard.IsKeyPressed(DXKeys.LButton, false);
            }
        }

        public static bool IsRightButtonPressed
        {
            get
            {
                return DXHelper_Keyboard.IsKeyPressed(DXKeys.RButton, false);
            }
        }

        public static bool IsAnyButtonPressed
        {
            get
            {
                return IsLeftButtonPressed || IsRightButtonPressed;
            }
        }
    }
}
