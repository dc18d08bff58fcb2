/*
 * Loads the workspace module catalogue once, from an embedded JSON array of string maps, into the
 * static All array on first use of the type. Each row's key is parsed case-insensitively into a
 * WorkspacePage. The module's menu placement, open rule and communication or day grouping all
 * derive from that page. A row with an unknown key or a missing required field makes the type
 * initializer fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CyteRel.Native
{
    /// <summary>
    /// One workspace module read from the embedded "CyteRel.WebModules" JSON.
    /// </summary>
    internal sealed class WebModule
    {
        internal readonly string Key;
        internal readonly string SourceTitle;
        internal string Title { get { return NativeLanguage.Text(SourceTitle); } }
        internal readonly string Permission;
        internal readonly string Group;
        internal readonly string Path;
        internal readonly WorkspacePage Page;
        /// <summary>
        /// Professional and Billing pages sit under the Practice menu entry; every other page is
        /// its own entry.
        /// </summary>
        internal WorkspacePage MenuPage
        {
            get { return Page == WorkspacePage.Professional || Page == WorkspacePage.Billing ? WorkspacePage.Practice : Page; }
        }
        /// <summary>
        /// MyProfile opens for anyone, and Practice also opens with BILLING_MANAGE even without its
        /// own permission.
        /// </summary>
        internal bool CanOpen(DayProfile access)
        {
            return Page == WorkspacePage.MyProfile
                || access.Can(Permission)
                || (Page == WorkspacePage.Practice && access.Can("BILLING_MANAGE"));
        }
        internal bool IsDayModule { get { return Page == WorkspacePage.WaitingRoom; } }
        internal bool IsCommunication
        {
            get { return Page == WorkspacePage.Digital || Page == WorkspacePage.Sms || Page == WorkspacePage.Voice; }
        }

        private WebModule(Dictionary<string, string> row)
        {
            string path;
            // path is optional and stays null when absent; the other four keys throw
            // KeyNotFoundException if missing.
            Path = row.TryGetValue("path", out path) ? path : null;
            Key = row["key"];
            SourceTitle = row["title"];
            Permission = row["permission"];
            Group = row["group"];
            Page = (WorkspacePage)Enum.Parse(typeof(WorkspacePage), Key, true);
        }

        internal static readonly WebModule[] All = Load();
        private static WebModule[] Load()
        {
            using (var stream = new StreamReader(typeof(WebModule).Assembly.GetManifestResourceStream("CyteRel.WebModules")))
            {
                return new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, string>[]>(stream.ReadToEnd())
                    .Select(row => new WebModule(row))
                    .ToArray();
            }
        }

        internal static WebModule Find(WorkspacePage page)
        {
            return All.FirstOrDefault(item => item.Page == page);
        }
    }
}
