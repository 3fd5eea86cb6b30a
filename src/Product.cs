using System;
using System.Configuration;
using System.IO;

namespace SuiteApp
{
    /// <summary>Which product this build is, from the Product setting in SuiteApp.exe.config.</summary>
    internal static class Product
    {
        internal static readonly bool Privacy = ConfigurationManager.AppSettings["Product"] == "privacy";
        /// <summary>Per-user folder for activity.log, the saved appearance and the engine's Jobs.</summary>
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuiteApp", Privacy ? "Privacy" : "Shredder");
    }
}
