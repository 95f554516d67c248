using System;

namespace Utility
{
    /// <summary>
    /// The library's log: each call writes one line to the console with the time, the level and
    /// the message.
    /// </summary>
    public class Log
    {
        public void Info(string message)
        {
            this.write("INFO", message);
        }

        public void Error(string message)
        {
            this.write("ERROR", message);
        }

        private void write(string level, string message)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message);
        }
    }
}
