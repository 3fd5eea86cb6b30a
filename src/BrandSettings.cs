using System;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SuiteApp
{
    /// <summary>The brand's name, tagline, website and icon, from SuiteApp.exe.config.</summary>
    public sealed class BrandSettings
    {
        public string Name { get; } = ConfigurationManager.AppSettings["Name"] ?? "";
        public string Tagline { get; } = ConfigurationManager.AppSettings["Tagline"] ?? "";
        public string WebsiteUrl { get; } = ConfigurationManager.AppSettings["WebsiteUrl"] ?? "";
        /// <summary>Icon file, relative to the application folder.</summary>
        public string Icon { get; } = ConfigurationManager.AppSettings["Icon"] ?? "";
    }

    internal static class BrandVisual
    {
        /// <summary>Shows the brand's icon in the sidebar and as the window's icon.</summary>
        internal static void Apply(MainWindow window, BrandSettings brand)
        {
            var icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, brand.Icon)));
            window.BrandIconImage.Source = icon;
            window.Icon = icon;
        }
    }
}
