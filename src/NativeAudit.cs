using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    /// <summary>
    /// Business events of the workstation (payments declared, reports sent) appended to a local
    /// audit log, one JSON line per event.
    /// </summary>
    internal static class NativeAudit
    {
        private static readonly object gate = new object();

        private static string LogFile
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "CyteRel", "audit.log");
            }
        }

        internal static void Business(string action, params (string Key, string Value)[] fields)
        {
            var entry = new Dictionary<string, object> { { "at", DateTimeOffset.UtcNow.ToString("o") }, { "action", action } };
            foreach (var field in fields) entry[field.Key] = field.Value;
            // An unwritable log never stops the action it records.
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, new JavaScriptSerializer().Serialize(entry) + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
