/*
 * Keeps one log writer and the parts of the next line in static fields shared by every caller. The
 * keys stay set until replaced, while OutLog clears the message and level after writing, so
 * several entries for one record reuse its keys. Open has to come before any OutLog.
 */
using System.IO;
using System.Text;

namespace generateHcCC
{
    /// <summary>
    /// エラーログ: one line key1,key2,level,message per OutLog, level E, W or N.
    /// </summary>
    public static class ErrorLogHandler
    {
        private static StreamWriter _writer;
        private static string _key1 = "";
        private static string _key2 = "";
        private static string _message = "";
        private static string _level = "";

        public static void Open(string path)
        {
            // false truncates an existing log; AutoFlush puts each line in the file as soon as it
            // is written.
            _writer = new StreamWriter(path, false, Encoding.Default);
            _writer.AutoFlush = true;
        }

        public static void SetErrorKey1(string key1)
        {
            _key1 = key1;
        }

        public static void SetErrorKey2(string key2)
        {
            _key2 = key2;
        }

        public static void SetErrorMsg(string message)
        {
            _message = message;
        }

        public static void SetErrorLevel(string level)
        {
            _level = level;
        }

        public static void OutLog()
        {
            _writer.WriteLine(_key1 + "," + _key2 + "," + _level + "," + _message);
            _message = "";
            _level = "";
        }

        public static void Close()
        {
            _writer.Close();
        }
    }
}
