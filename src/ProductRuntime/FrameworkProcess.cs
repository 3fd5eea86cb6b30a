using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SuiteApp.ProductRuntime
{
    /// <summary>Runs a child process with an argument list, which .NET Framework's ProcessStartInfo lacks.</summary>
    internal static class FrameworkProcess
    {
        /// <summary>
        /// Quotes the arguments into startInfo.Arguments, keeps at most limit characters of each
        /// output stream while draining the rest, and kills the process when the token is cancelled.
        /// </summary>
        internal static async Task<(int ExitCode, string StandardOutput, string StandardError)> RunAsync(ProcessStartInfo startInfo, IEnumerable<string> arguments, CancellationToken token, int limit)
        {
            startInfo.Arguments = string.Join(" ", arguments.Select(Quote));
            using var process = Process.Start(startInfo)!;
            var output = ReadAsync(process.StandardOutput, limit);
            var error = ReadAsync(process.StandardError, limit);
            using (token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                await FrameworkCompat.WaitForExitAsync(process);
            token.ThrowIfCancellationRequested();
            return (process.ExitCode, await output, await error);
        }

        static async Task<string> ReadAsync(StreamReader reader, int limit)
        {
            var text = new StringBuilder();
            var buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                text.Append(buffer, 0, Math.Min(count, limit - text.Length));
            return text.ToString();
        }

        /// <summary>One argument by the Windows command-line rules: backslashes double only before a quote.</summary>
        static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
            var quoted = new StringBuilder("\"");
            for (var i = 0; ; i++)
            {
                var backslashes = 0;
                while (i < argument.Length && argument[i] == '\\') { backslashes++; i++; }
                if (i == argument.Length) { quoted.Append('\\', backslashes * 2); break; }
                quoted.Append('\\', argument[i] == '"' ? backslashes * 2 + 1 : backslashes).Append(argument[i]);
            }
            return quoted.Append('"').ToString();
        }
    }
}
