/*
 * Appends timestamped entries to a single file chosen by Start, serializing writes through a
 * DXSimpleLock. Until Start is called, every write is dropped. The exception overloads gather the
 * message, the caller's location and the stack traces (plus one inner exception) into one text and
 * send it through the same Write.
 */
using CyvaNex.Serialization;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CyvaNex
{
    public static class DXLog
    {
        /// <summary>
        /// Null until Start; Write checks it and discards text while it is unset.
        /// </summary>
        private static string _FileName = null;

        private static DXSimpleLock _Lock = new DXSimpleLock();

        public static string FileName { get { return _FileName; } }

        public static void Start(string fileName)
        {
            _Lock.Enter();
            _FileName = fileName;

            // Removes the previous log so each run starts empty; File.Delete does not throw when
            // the file is absent.
            File.Delete(_FileName);

            _Lock.Exit();

            // Отладочное сообщение.
            Write("Log Start");
        }

        /// <summary>
        /// Записывает стоку в файл
        /// </summary>
        /// <param name="text"></param>
        public static void Write(string text)
        {
            // Failures are swallowed unless a debugger is attached, in which case the filter lets
            // the exception propagate.
            try
            {
                if(_FileName == null || string.IsNullOrWhiteSpace(text))
                    return;

                _Lock.Enter();

                // Each entry begins with CRLF and a short time with no date, so the file starts
                // with a blank line.
                string timeString = string.Format("\r\n{0} - {1}", DateTime.Now.ToShortTimeString(), text);

                File.AppendAllText(_FileName, timeString);

                DXHelper_Console.Debug_WriteLine(timeString);
            }
            catch when(!DXGame.IsDebuggerAttached)
            {

            }

            _Lock.Exit();
        }

        /// <summary>
        /// The member, path and line are filled in at the call site by the caller-info attributes;
        /// pass them only to override them.
        /// </summary>
        public static void Write(string text, Exception ex, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            StringBuilder _Text = new StringBuilder();

            _Text.AppendLineFormat("{0} : Exception!", text);
            _Text.AppendLineFormat("File {0}, Method {1}, Line {2}", sourceFilePath, memberName, sourceLineNumber);
            _Text.AppendLine(ex.Message);
            _Text.AppendLine(ex.StackTrace);

            if (ex.InnerException != null)
            {
                _Text.AppendLineFormat("Inner Exception: {0}", ex.InnerException.Message);
                _Text.AppendLine(ex.InnerException.StackTrace);
            }

            Write(_Text.ToString());
        }

        public static void Write(Exception ex, [CallerMemberName]string memberName = "", [CallerFilePath]string sourceFilePath = "", [CallerLineNumber]int sourceLineNumber = 0)
        {
            StringBuilder _Text = new StringBuilder();

            _Text.AppendLineFormat("Exception!");
            _Text.AppendLineFormat("File {0}, Method {1}, Line {2}", sourceFilePath, memberName, sourceLineNumber);
            _Text.AppendLine(ex.Message);
            _Text.AppendLine(ex.StackTrace);

            if (ex.InnerException != null)
            {
                _Text.AppendLineFormat("Inner Exception: {0}", ex.InnerException.Message);
                _Text.AppendLine(ex.InnerException.StackTrace);
            }

            Write(_Text.ToString());
        }

        /// <summary>
        /// Written as two separate timestamped entries: the label first, then the serialized text.
        /// </summary>
        public static void WriteObjectSerialized(string text, object o)
        {
            DXLog.Write(text + ":");
            DXLog.Write(SharpSerializer.SerializeToString(o));
        }
    }
}
