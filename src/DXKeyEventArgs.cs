/*
 * Plain data holder for a keyboard event: modifier flags, the key code and two numeric key values,
 * plus Handled and SuppressKeyPress flags that a handler can set.
 */
namespace CyvaNex
{
    public class DXKeyEventArgs
    {

        /// <summary>
        /// Alt and Shift are virtual, so a subclass may override how they are read or stored.
        /// </summary>
        public virtual bool Alt
        {
            get;
            set;
        }

        public bool Control
        {
            get;
            set;
        }

        public bool Handled
        {
            get;
            set;
        }

        public DXKeys KeyCode
        {
            get;
            set;
        }

        public int KeyData
        {
            get;
            set;
        }

        public int KeyValue
        {
            get;
            set;
        }

        public virtual bool Shift
        {
            get;
            set;
        }

        public bool SuppressKeyPress
        {
            get;
            set;
        }


    }
}
