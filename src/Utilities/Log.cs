/*
 * Supplies the NLog logger shared across the app and can log the layout of the application data
 * folder as one XML entry. The static constructor reapplies NLog configuration to existing loggers
 * before creating the logger for this class, so Instance is set before any member of Log is used.
 * The folder snapshot walks the tree recursively and leaves out subfolders named in
 * SkippableDirectories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Zalrazo.Utilities
{
    static class Log
    {
        /// <summary>
        /// Names are compared exactly and case-sensitively, at every depth of the tree and not just
        /// the top folder.
        /// </summary>
        static List<string> SkippableDirectories;

        public static NLog.Logger Instance { get; private set; }

        static Log()
        {
            SkippableDirectories = new List<string>
            {
                "browsercache", "Log"
            };

            NLog.LogManager.ReconfigExistingLoggers();
            Instance = NLog.LogManager.GetCurrentClassLogger();
        }

        public static async void LogCurrentDirectoryStructureAsync()
        {
            await Task.Run(() =>
            {
                LogCurrentDirectoryStructure();
            });
        }

        public static void LogCurrentDirectoryStructure()
        {
            string sourcePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Config.GetValue("AppFolderName");
            var dir = new DirectoryInfo(sourcePath);

            #region Create Log Directory just to make sure log directory exists
            string logPath = sourcePath + "\\Log";
            // CreateDirectory also creates missing parents, so the app folder is sure to exist
            // before it is read below.
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);
            logPath = logPath + "\\DirectoriesLog";
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);
            #endregion

            var folderTreeXml = new XDocument(GetDirectoryXml(dir));
            Instance.Info("Latest directories structure (in XML format):" + Environment.NewLine + folderTreeXml.ToString(SaveOptions.DisableFormatting));
        }

        public static XElement GetDirectoryXml(DirectoryInfo dir)
        {
            XElement result = new XElement("dir", new XAttribute("name", dir.Name));
            foreach (var file in dir.GetFiles())
                result.Add(new XElement("file", new XAttribute("name", file.Name)));

            foreach (var subDir in dir.GetDirectories())
            {
                if (SkippableDirectories.Contains(subDir.Name))
                {
                    continue;
                }

                result.Add(GetDirectoryXml(subDir));
            }

            return result;
        }
    }
}
