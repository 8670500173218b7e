/*
 * Loads Config.xml from the application base directory into static settings. Init must run before
 * the values are read, because the defaults hold until then.
 */
using System;
using System.IO;
using System.Xml;

namespace PELRIMEX.Information
{
    /// <summary>
    /// 실행 파일 옆의 Config.xml 설정.
    /// </summary>
    internal static class Config
    {
        internal static int SystemType { get; set; } = 1;
        internal static string LogPath { get; set; } = string.Empty;
        /// <summary>LogManagement.Init 이 역직렬화하는 &lt;LogManagement&gt; 요소</summary>
        internal static XmlNode LogInfo { get; set; }
        internal static string DBAddress1 { get; set; } = string.Empty;
        internal static string DBAddress2 { get; set; } = string.Empty;
        internal static string DBID { get; set; } = string.Empty;
        internal static string DBPass { get; set; } = string.Empty;
        internal static string DBName { get; set; } = string.Empty;

        internal static void Init()
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml"));
            XmlNode root = xml.DocumentElement;
            // Each setting is a required child of the root. A missing element throws
            // NullReferenceException and a non-numeric SystemType throws FormatException, leaving
            // later settings at their previous values.
            SystemType = int.Parse(root["SystemType"].InnerText);
            LogPath = root["LogPath"].InnerText;
            // Keeps the raw node rather than its text. The value is null when LogInfo has no
            // LogManagement child, and a missing LogInfo element throws.
            LogInfo = root["LogInfo"]["LogManagement"];
            DBAddress1 = root["DBAddress1"].InnerText;
            DBAddress2 = root["DBAddress2"].InnerText;
            DBID = root["DBID"].InnerText;
            DBPass = root["DBPass"].InnerText;
            DBName = root["DBName"].InnerText;
        }
    }
}
