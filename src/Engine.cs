/*
 * Runs an external console cleaning engine against an explicit list of files, using a fresh
 * options directory for each job. PreviewAsync and ApplyAsync each create a uniquely named folder
 * under Product.Data/Jobs, write a cleaner XML naming the exact paths, call RunAsync, and delete
 * the folder in a finally block. RunAsync writes a default settings file if none exists and
 * launches the engine with that folder passed in an environment variable. It captures stdout and
 * stderr into LastOutput and throws IOException when the run fails. ApplyAsync handles files one
 * at a time, and LastOutput is overwritten by every run, so it is read straight after each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using static System.Text.Encoding;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SuiteApp
{
    public sealed class Engine
    {
        /// <summary>
        /// Resolved from the application base directory. RunAsync also uses this executable's
        /// folder as the working directory.
        /// </summary>
        private readonly string executable = Path.Combine(AppContext.BaseDirectory,"Engine","bleachbit_console.exe");
        /// <summary>
        /// Holds stdout, a newline, then stderr from the most recent run. It is set before the
        /// failure check, so it still holds the output when RunAsync throws.
        /// </summary>
        public string LastOutput { get; private set; } = "";

        public async Task<string> RunAsync(IEnumerable<string> args,string options,CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // CreateDirectory does nothing if the folder exists. The settings file is only written
            // when it is absent, so an existing file is kept unchanged.
            Directory.CreateDirectory(options);
            var config=Path.Combine(options,"bleachbit.ini");
            if(!File.Exists(config))
                await FrameworkCompat.WriteAllTextAsync(config,"[bleachbit]\ncheck_online_updates = False\nupdate_winapp2 = False\nshred = False\nfirst_start = False\n",token);
            // The environment variables point the engine at the job's options folder and force
            // UTF-8 I/O, which matches the UTF-8 decoding of both redirected streams.
            var result=await ProductRuntime.FrameworkProcess.RunAsync(new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=UTF8,StandardErrorEncoding=UTF8,WorkingDirectory=Path.GetDirectoryName(executable)!,EnvironmentVariables={["BLEACHBIT_TEST_OPTIONS_DIR"]=options,["PYTHONIOENCODING"]="utf-8",["LANG"]="en_US.UTF-8"}},args,token,2097152);
            // Cancellation is checked after the output is captured, so a cancelled run surfaces as
            // OperationCanceledException rather than a failure or a result.
            LastOutput=result.StandardOutput+"\n"+result.StandardError;token.ThrowIfCancellationRequested();
            // A run fails on a nonzero exit or any nonzero error count in the output. For example,
            // "Errors: 0" passes, while "Errors: 3" and "Errors: 12" throw.
            if(result.ExitCode!=0||Regex.IsMatch(LastOutput,@"Errors:\s*[1-9]"))throw new IOException($"Engine reported a failure (exit {result.ExitCode}). {LastOutput.Trim()}");
            return LastOutput;
        }
        public async Task PreviewAsync(IReadOnlyList<FileItem> files,CancellationToken token)
        {
            // The 32-hex-character GUID name keeps the cleaner and settings of concurrent jobs
            // apart.
            var options=Path.Combine(Product.Data,"Jobs",Guid.NewGuid().ToString("N"));
            WriteCleaner(options,files);
            // "suite.files" selects the cleaner id "suite" and the option id "files" that
            // WriteCleaner writes.
            try{await RunAsync(new[]{"--preview","suite.files"},options,token);}
            finally{TryRemove(options);}
        }
        public async Task ApplyAsync(IReadOnlyList<FileItem> files,bool shred,Action<FileItem,int> progress,Action<string> log,CancellationToken token)
        {
            var options=Path.Combine(Product.Data,"Jobs",Guid.NewGuid().ToString("N"));
            try
            {
                // progress receives (file, i) when work on a file starts and (file, i+1) when it
                // is finished or skipped, so the number counts handled files.
                for(int i=0;i<files.Count;i++)
                {
                    token.ThrowIfCancellationRequested();var file=files[i];
                    if(Safety.Running(file.ProcessName))
                    {file.State="Skipped: browser is running";log(file.Path+": "+file.State);progress(file,i+1);continue;}
                    if(!Safety.Unchanged(file,out string changed))
                    {file.State="Skipped: "+changed;log(file.Path+": "+file.State);progress(file,i+1);continue;}
                    file.State=shred?"Overwriting…":"Cleaning…";progress(file,i);
                    try
                    {
                        // Shredding passes the path directly. Cleaning rewrites the cleaner with
                        // only this file, so each run deletes just one path.
                        if(shred)await RunAsync(new[]{"--shred",file.Path},options,token);
                        else{WriteCleaner(options,new[]{file});await RunAsync(new[]{"--clean","suite.files"},options,token);}
                        // A run that succeeds but leaves the file on disk is reported as skipped,
                        // not as cleaned.
                        file.State=File.Exists(file.Path)?"Skipped: engine kept file":shred?"Shredded":"Cleaned";
                        log(file.Path+": "+file.State+"\n"+LastOutput.Trim());
                    }
                    catch(OperationCanceledException){file.State="Cancelled; may be partial";throw;}
                    catch(Exception ex){file.State="Error: "+ex.Message;log(file.Path+": "+file.State);}
                    progress(file,i+1);
                }
            }
            finally{TryRemove(options);}
        }
        /// <summary>
        /// Each file becomes one delete action with search="file" and its literal path. The result
        /// is saved as cleaners/suite.xml, replacing any earlier one in the same folder.
        /// </summary>
        static void WriteCleaner(string options,IEnumerable<FileItem> files)
        {
            var dir=Path.Combine(options,"cleaners");Directory.CreateDirectory(dir);
            var doc=new XElement("cleaner",new XAttribute("id","suite"),new XElement("label","Previewed files"),new XElement("description","Explicit snapshot; no wildcards"),
                new XElement("option",new XAttribute("id","files"),new XElement("label","Files"),new XElement("description","Only the reviewed file paths"),
                files.Select(f=>new XElement("action",new XAttribute("command","delete"),new XAttribute("search","file"),new XAttribute("path",f.Path)))));
            new XDocument(doc).Save(Path.Combine(dir,"suite.xml"));
        }
        /// <summary>
        /// IO and access errors are swallowed so that a failed cleanup cannot replace the job's own
        /// result or exception.
        /// </summary>
        static void TryRemove(string path){try{Directory.Delete(path,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
}
