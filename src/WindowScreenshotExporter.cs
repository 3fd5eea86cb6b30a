using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SuiteApp
{
    internal static class WindowScreenshotExporter
    {
        /// <summary>Once the window has rendered, saves it at its actual size as a PNG file.</summary>
        internal static async Task ExportAsync(Window window, string path)
        {
            // Awaiting an empty call at ContextIdle lets pending layout and render work, which
            // runs at higher priority, finish first.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
            // At 96 DPI one pixel equals one device-independent unit. Ceiling keeps fractional
            // edges, so a width of 800.4 gives 801.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // Overwrites any existing file at path.
            using var file = File.Create(path);
            encoder.Save(file);
        }
    }
}
