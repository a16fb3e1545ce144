/*
 * Thin keyboard queries over the shared DXInputState.Current key list, plus the console Caps Lock
 * flag.
 */
namespace CyvaNex
{
    public static class DXHelper_Keyboard
    {
        /// <summary>
        /// Stops at the first pressed key and never passes remove, so no key is consumed. An empty
        /// key set returns false.
        /// </summary>
        public static bool IsAnyKeyPressed(params DXKeys[] keys)
        {
            foreach (DXKeys key in keys)
            {
                if (IsKeyPressed(key))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsKeyPressed(DXKeys key, bool remove = false)
        {
            return DXInputState.Current.IsKeyPressed(key, remove);
        }

        public static bool IsCapsLockON
        {
            get { return System.Console.CapsLock; }
        }

        public static void Clear()
        {
            DXInputState.Current.Keys.Clear();
        }

        public static bool IsOnlyKeyPressed(DXKeys key)
        {
            // True only when the list holds exactly one entry and that entry is key; holding any
            // second key makes it false.
            return DXInputState.Current.Keys.Count == 1 && DXInputState.Current.Keys[0] == key;
        }
    }
}
