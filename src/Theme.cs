using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace SuiteApp
{
    /// <summary>The light and dark palettes, applied to the open windows and saved per user.</summary>
    public static class Theme
    {
        internal const string PreferenceFile = "appearance.txt";
        static readonly Dictionary<string, Dictionary<string, Brush>> Palettes = new()
        {
            ["light"] = new() { ["Background"] = Solid(0xF7, 0xF7, 0xF8), ["Text"] = Solid(0x1F, 0x23, 0x28) },
            ["dark"] = new() { ["Background"] = Solid(0x1E, 0x1F, 0x22), ["Text"] = Solid(0xE8, 0xE9, 0xEB) },
        };

        /// <summary>"dark" or "light".</summary>
        public static string Current { get; private set; } = "light";

        public static Brush Brush(string key) => Palettes[Current][key];

        /// <summary>Switches to the palette at once; any name but "dark" means light.</summary>
        public static void Apply(string name)
        {
            Current = name == "dark" ? "dark" : "light";
            foreach (Window window in Application.Current.Windows)
            {
                window.Background = Brush("Background");
                window.Foreground = Brush("Text");
            }
        }

        public static void SavePreference(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, PreferenceFile), Current);
        }

        /// <summary>The saved name, or light when nothing is saved.</summary>
        internal static string LoadPreference(string folder)
        {
            var file = Path.Combine(folder, PreferenceFile);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "light";
        }

        static Brush Solid(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
