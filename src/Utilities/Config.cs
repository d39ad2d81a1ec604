/*
 * Reads configuration values: runtime values from Application.Current.Properties, entries from the
 * app settings file, the OLF index path derived from stored options JSON, and a fixed list of
 * document extensions. Lookups swallow exceptions and fall back to an empty string or a default
 * path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Management;
using System.Windows;

namespace Zalrazo.Utilities
{
    public static class Config
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetValue(string key)
        {
            string value;

            try
            {
                // A missing key or a non-string value yields null, not empty. Empty comes only
                // from an exception, such as when there is no current Application.
                value = Application.Current.Properties[key] as string;
            }
            catch (Exception)
            {
                value = string.Empty;
            }

            return value;
        }

        public static string GetSettingValue(string key)
        {
            string value;

            try
            {
                // Returns null for a missing key.
                value = ConfigurationManager.AppSettings[key];
            }
            catch (Exception)
            {
                value = string.Empty;
            }

            return value;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static string GetLmsIndexPath()
        {
            // Default used when Options is empty or lacks the path.
            var lmsIndexPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + GetValue("AppFolderName") + "\\olf\\index.html";

            try
            {
                var options = Properties.Settings.Default.Options;
                // Wraps the JSON in a root element, so the path is root/packages/olflib/root.
                // Example: an olflib root of /lms/ becomes lms, giving ...\lms\index.html.
                var xmlNode = JsonConvert.DeserializeXmlNode(options, "root");
                var lmsPath = xmlNode.SelectSingleNode("root").SelectSingleNode("packages").SelectSingleNode("olflib").SelectSingleNode("root").InnerText.Replace("/", "");

                lmsIndexPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + GetValue("AppFolderName") + "\\" + lmsPath + "\\index.html";
            }
            catch (Exception)
            {
            }

            return lmsIndexPath;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static List<string> GetFileExtensions()
        {
            // A new list on each call, lowercase with a leading dot, matching Path.GetExtension
            // after ToLower.
            return new List<string> { ".doc", ".dot", ".wbk", ".docx", ".docm", ".dotx", ".dotm", ".docb", ".xls", ".xlt", ".xlm", ".xlsx", ".xlsm", ".xltx", ".xltm", ".xlsb", ".xla", ".xlam", ".xll", ".xlw", ".ppt", ".pot", ".pps", ".pptx", ".pptm", ".potx", ".potm", ".ppam", ".ppsx", ".ppsm", ".sldx", ".sldm", ".pdf", ".txt" };
        }
    }
}
