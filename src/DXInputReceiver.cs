/*
 * Base class for objects that receive mouse, keyboard, text and gamepad events. Every default
 * handler does nothing. The bool handlers return true and the void ones ignore the event.
 * Subclasses override only the events they need, and the handlers are callable from within the
 * assembly.
 */
using System.Drawing;

namespace CyvaNex {
    public class DXInputReceiver {
        protected internal virtual void OnMouseEnter() {
        }
        protected internal virtual void OnMouseLeave() {
        }
        /// <summary>
        /// Each mouse and keyboard handler returns true by default; an override can return a
        /// different result to the caller.
        /// </summary>
        protected internal virtual bool OnMouseDown(DXMouseState.TButton button) {
            return true;
        }
        protected internal virtual bool OnMouseDoubleClick() {
            return true;
        }
        protected internal virtual bool OnMouseUp(DXMouseState.TButton button) {
            return true;
        }
        protected internal virtual bool OnMouseWheel(float delta) {
            return true;
        }
        protected internal virtual bool OnMouseMove() {
            return true;
        }
        protected internal virtual bool OnKeyDown(DXKeys key) {
            return true;
        }
        protected internal virtual bool OnKeyPressed(DXKeys key) {
            return true;
        }
        protected internal virtual bool OnKeyUp(DXKeys key) {
            return true;
        }
        protected internal virtual bool OnInputChar(char character) {
            return true;
        }
        /// <summary>
        /// Gamepad handlers take the pad index and return nothing; the left flag picks the left or
        /// right stick or trigger.
        /// </summary>
        protected internal virtual void OnGamepadConnectionChanged(int nGamePad, bool connected) {
        }
        protected internal virtual void OnGamepadButtonDown(int nGamePad, DXGamepadState.TButton button) {
        }
        protected internal virtual void OnGamepadButtonUp(int nGamePad, DXGamepadState.TButton button) {
        }
        protected internal virtual void OnGamepadAnalogPositionChanged(int nGamePad, bool left, PointF position) {
        }
        protected internal virtual void OnGamepadTriggerPositionChanged(int nGamePad, bool left, float value) {
        }
    }
}
