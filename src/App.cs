using System;
using System.Windows;

namespace SuiteApp
{
    /// <summary>The start: reads the settings, applies the saved appearance and runs the main window.</summary>
    public sealed class App : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new App();
            var window = new MainWindow(new BrandSettings(), args);
            Theme.Apply(Theme.LoadPreference(Product.Data));
            return app.Run(window);
        }
    }
}
