/*
 * Appends timestamped messages to log.txt in the application data folder and ignores any error
 * from the write.
 */
using Zalrazo.Utilities;
using System;
using System.IO;

namespace Zalrazo.Utilities
{
    public static class LogHelper
    {
        private static string LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Config.GetValue("AppFolderName") + "\\log.txt";

        public static void Log(string message)
        {
            try
            {
                // Each entry starts with two newlines and the local time in brackets, formatted by
                // the current culture, followed by a space and the message.
                string timestampAndNewLine = Environment.NewLine + Environment.NewLine + "[" + DateTime.Now.ToString() + "]";
                File.AppendAllText(LogFilePath, timestampAndNewLine + " " + message);
            }
            catch { }
        }

    }
}
