/*
 * Supplies standalone helpers that share no state: numeric and path checks, a BOM-less
 * asynchronous text write, an event-driven wait for process exit, and an adapter that lets a WPF
 * window own a Windows Forms dialog.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Interop;

namespace SuiteApp
{
    /// <summary>Small adapters for APIs first added to .NET Core/5 but absent from .NET Framework.</summary>
    internal static class FrameworkCompat
    {
        internal static bool IsFinite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// Only the drive-letter form counts. "C:\x" and "C:/x" return true, while "C:", "C:x" and
        /// UNC paths such as "\\server\share" return false.
        /// </summary>
        internal static bool IsPathFullyQualified(string p) => p.Length >= 3 && char.IsLetter(p[0]) && p[1]==':' && (p[2]=='\\' || p[2]=='/');

        internal static async Task WriteAllTextAsync(string path,string contents,CancellationToken token=default)
        {
            token.ThrowIfCancellationRequested();
            // UTF8Encoding(false) writes no byte order mark. FileMode.Create truncates any
            // existing file.
            var bytes=new UTF8Encoding(false).GetBytes(contents);
            using var file=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Read,bufferSize:4096,FileOptions.Asynchronous);
            await file.WriteAsync(bytes,0,bytes.Length,token);
        }

        internal static async Task WaitForExitAsync(System.Diagnostics.Process process)
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inline on the
            // thread that raises Exited.
            var done=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler exited=(_,__)=>done.TrySetResult(true);
            process.Exited+=exited;
            try
            {
                // The handler is attached before events are enabled and HasExited is checked
                // afterwards, so an exit in between is not missed.
                process.EnableRaisingEvents=true;
                if(process.HasExited)return;
                await done.Task;
                process.WaitForExit(); // let redirected stream readers flush after exit notification
            }
            finally{process.Exited-=exited;}
        }

        internal sealed class DialogOwner:System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle{get;}
            /// <summary>
            /// The handle is read once, here; a window without a native handle yet gives
            /// IntPtr.Zero.
            /// </summary>
            internal DialogOwner(Window window){Handle=new WindowInteropHelper(window).Handle;}
        }
    }
}
