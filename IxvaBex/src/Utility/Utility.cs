/*
 * Starts external programs and can capture their standard output and error into in-memory Pipes.
 * RunProgram waits for the program to finish, while RunKillableProgram returns a handle that can
 * stop it later. TaskAndPipes runs callbacks as tasks, each writing to its own Pipes, and prints
 * every captured stream once all have finished. The airShell helpers build command lines for the
 * executable that SetAirShellPath locates; SetAirShellPath has to run first, because
 * GetAirShellExecutable throws while no path is set.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using Path = System.IO.Path;
using DirectoryInfo = System.IO.DirectoryInfo;
using System.Threading.Tasks;
using System.Threading;

namespace IxvaBex.Utility
{
    public class Utility
    {
        /// <summary>
        /// Full executable path set by SetAirShellPath and shared by the whole process.
        /// </summary>
        static string airShellExecutable = null;
        /// <summary>
        /// Prefix placed before every command line passed to the executable; its trailing space
        /// separates it from the caller's text.
        /// </summary>
        static string airShellNeededParameters = "-s ";

        /// <summary>
        /// Starts the process and returns without waiting. Redirection and a build environment
        /// need UseShellExecute false, so passing either overrides separateConsole, and the
        /// shell-execute path is taken only when both are null. Given pipes get the process's output
        /// streams.
        /// </summary>
        static private Process RunProgramNoWait(string fileName, string arguments, 
            string workingDirectory, 
            Dictionary<string,string> buildEnv,
            Pipes pipes,
            bool separateConsole)
        {
            Process proc = new Process();
            ProcessStartInfo si = new ProcessStartInfo();

            si.FileName = fileName;
            si.Arguments = arguments;
            si.WorkingDirectory = workingDirectory;
            si.UseShellExecute = false;
            if (pipes != null)
            {
                si.RedirectStandardError = true;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
            }
            else if (separateConsole && buildEnv == null)
            {
                si.UseShellExecute = true;
            }
            if (buildEnv != null)
            {
                foreach(var pair in buildEnv)
                {
                    // Overrides a variable the parent process already has.
                    si.Environment[pair.Key] = pair.Value;
                } 
            }
            proc.StartInfo = si;
            proc.Start();
            // StandardOutput and StandardError exist only after the process has started, so the
            // readers are handed over after Start.
            if (pipes != null)
                pipes.SetPipes(proc.StandardOutput, proc.StandardError);
            return proc;
        }
        /// <summary>
        /// Pairs a callback with its own Pipes, so each task writes into separate memory streams,
        /// named by pipeName for the later dump. StartAllTasks must run before WaitAllTasks,
        /// because task is only set there.
        /// </summary>
        public class TaskAndPipes
        {
            public delegate void TaskAndPipesCallback(Pipes pipes);
            readonly TaskAndPipesCallback taskAndPipesCallback;
            readonly string pipeName;
            readonly Pipes pipes;
            Task task;

            /// <summary>
            /// Nothing sets it, so it stays false and tasks run in parallel; when true,
            /// each task finishes before the next starts.
            /// </summary>
            static volatile bool serializeTask;

            public TaskAndPipes(string pipeName, TaskAndPipesCallback taskAndPipesCallback)
            {
                this.pipeName = pipeName;
                this.taskAndPipesCallback = taskAndPipesCallback;
                this.pipes = new Pipes(pipeName);
            }

            public static void StartAllTasks(TaskAndPipes[] taskAndPipess)
            {
                foreach(var taskAndPipes in taskAndPipess)
                {
                    // Each lambda captures its own foreach variable, so every task gets its own
                    // callback and Pipes.
                    taskAndPipes.task = Task.Run(() => taskAndPipes.taskAndPipesCallback(taskAndPipes.pipes));
                    if (serializeTask)
                    {
                        taskAndPipes.task.Wait();
                    }
                }
            }

            /// <summary>
            /// Task failures are printed to the console instead of being rethrown. The captured
            /// streams are dumped in array order whether or not a task failed.
            /// </summary>
            public static void WaitAllTasks(TaskAndPipes[] taskAndPipess)
            {
                Task[] tasks = taskAndPipess.Select((taskAndPipe) => taskAndPipe.task).ToArray();
                try
                {
                    Task.WaitAll(tasks);
                }
                catch (AggregateException ae)
                {
                    Console.WriteLine("Error: task failed; exceptions follow:");
                    foreach (var ex in ae.InnerExceptions)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                    }
                }
                finally
                {
                    Pipes.DumpPipes(taskAndPipess.Select((taskAndPipe) => taskAndPipe.pipes).ToArray());
                }
                return;
            }
        }
        /// <summary>
        /// Runs the program to completion and returns its exit code; a nonzero code throws unless
        /// throwOnError is false. Example message: "tool.exe" -x run from &lt;dir&gt; returned 2.
        /// </summary>
        public static int RunProgram(string fileName, string arguments,
            string workingDirectory,
            Dictionary<string, string> buildEnv = null,
            bool throwOnError = true,
            Pipes pipes = null,
            bool separateConsole = false)
        {
            Process proc = RunProgramNoWait(fileName, arguments, workingDirectory, buildEnv, pipes, separateConsole);
            // Output is read before the wait, so a child that fills the redirected stdout or
            // stderr buffer is not left blocked on write.
            if (pipes != null)
                pipes.Flush();
            proc.WaitForExit();
            int rv = proc.ExitCode;
            // The exit code is read before Dispose, since a disposed Process can no longer report
            // it.
            proc.Dispose();
            if (rv != 0 && throwOnError)
            {
                // A null working directory means the child ran in the current directory, so the
                // message reports that directory instead.
                if (workingDirectory == null)
                    workingDirectory = Directory.GetCurrentDirectory();
                throw new Exception(string.Format("\"{0}\" {1} run from {2} returned {3}",
                    fileName, arguments, workingDirectory, rv));
            }
            return rv;
        }

        /// <summary>
        /// Returns the rest of the first line that starts with lineStart, trimmed, or null when no
        /// line does. For example, lineStart Name: and line Name: x give x, and the match is
        /// case-sensitive.
        /// </summary>
        public static string FindLineStartingWith(string [] lines, string lineStart)
        {
            string ret = null;
            foreach (var line in lines)
            {
                if (line.StartsWith(lineStart))
                {
                    ret = line.Substring(lineStart.Length).Trim();
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// A null path falls back to a fixed folder under the 32-bit Program Files folder. A
        /// missing executable at the resulting path throws.
        /// </summary>
        public static void SetAirShellPath(string airShellPath)
        {
            if (airShellPath == null)
            {
                airShellPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "CaltaRix");
            }
            Utility.airShellExecutable = Path.Combine(airShellPath, "hip.exe");
            if (!File.Exists(Utility.airShellExecutable))
            {
                throw new Exception("airsh/hip.exe not found in " + airShellPath);
            }
        }

        static string GetAirShellExecutable()
        {
            if (String.IsNullOrEmpty(airShellExecutable))
            {
                throw new Exception("airShPath not set before launching it");
            }
            return airShellExecutable;
        }

        /// <summary>
        /// Holds a named pair of output and error streams, which are memory streams unless
        /// SetPipesStandardOutErr swaps in the console, plus the child's readers set by SetPipes.
        /// Flush copies the child's text into the streams, GetOutputLines reads the output back,
        /// and Dump prints both.
        /// </summary>
        public class Pipes
        {
            /// <summary>
            /// These console streams are opened once and shared by every instance that calls
            /// SetPipesStandardOutErr.
            /// </summary>
            public static Stream stdOut = Console.OpenStandardOutput();
            public static Stream stdErr = Console.OpenStandardError();
            private Stream pipeOut;
            private Stream pipeErr;
            private StreamReader pipeReaderOut;
            private StreamReader pipeReaderErr;
            readonly string pipesName;
            public Pipes(string pipesName)
            {
                this.pipesName = pipesName;

                pipeOut = new MemoryStream();
                pipeErr = new MemoryStream();
            }
            public void SetPipes(StreamReader streamOut, StreamReader streamErr)
            {
                pipeReaderOut = streamOut;
                pipeReaderErr = streamErr;
            }
            public void SetPipesStandardOutErr()
            {
                pipeOut = stdOut;
                pipeErr = stdErr;
            }
            public Stream GetOutputStream()
            {
                return pipeOut;
            }
            public string[] GetOutputLines() 
            {
                // Decodes from the start of the stream. The reader is left undisposed, since
                // disposing it would also close pipeOut.
                StreamReader fr = new StreamReader(pipeOut);
                List<string> lines = new List<string>();
                fr.BaseStream.Seek(0, SeekOrigin.Begin);
                while(true) 
                {
                    string line = fr.ReadLine();
                    if (line == null)
                        break;
                    lines.Add(line);
                }
                return lines.ToArray();
            }
            public void WriteOutputLine(string text)
            {
                // Writes at the stream's current position, which is the end after earlier writes
                // or reads. AutoFlush pushes the line out at once, and the writer stays undisposed
                // so the stream remains open.
                StreamWriter fw = new StreamWriter(pipeOut);
                fw.AutoFlush = true;
                fw.WriteLine(text);
            }
            public void WriteErrorLine(string text)
            {
                StreamWriter fw = new StreamWriter(pipeErr);
                fw.AutoFlush = true;
                fw.WriteLine(text);
            }

            /// <summary>
            /// Does nothing when no reader was set, as when the process output was not redirected.
            /// </summary>
            void FlushStream(StreamReader inputStream, Stream outputStream)
            {
                if (inputStream != null)
                {
                    outputStream.Flush();

                    // Blocks until the child closes that stream.
                    String line = inputStream.ReadToEnd();

                    StreamWriter writer = new StreamWriter(outputStream);
                    writer.AutoFlush = true;
                    // The writer stays undisposed, so the target stream remains open for later
                    // reads and writes.
                    writer.Write(line);
                }
            }
            /// <summary>
            /// Stderr is drained alongside stdout, so a child that fills one while the other is
            /// read is not left blocked.
            /// </summary>
            public void Flush()
            {
                Task flushErr = Task.Run(() => FlushStream(pipeReaderErr, pipeErr));
                FlushStream(pipeReaderOut, pipeOut);
                flushErr.Wait();
            }
            /// <summary>
            /// Length and Position require a seekable stream, so this only works while the pipes
            /// are the memory streams. The bytes are decoded as UTF-8, which the writers use.
            /// </summary>
            void DumpStreamIfNotEmpty(string streamName, Stream pipe)
            {
                if (pipe != null && pipe.Length > 0)
                {
                    byte[] bytes = new byte[pipe.Length];
                    pipe.Position = 0;
                    pipe.Read(bytes, 0, bytes.Length);
                    Console.Write("Dump of " + streamName + "'s pipe of " + pipesName + "'s task:" + Environment.NewLine + Encoding.UTF8.GetString(bytes));
                }
            }
            public void Dump()
            {
                DumpStreamIfNotEmpty("output", pipeOut);
                DumpStreamIfNotEmpty("error", pipeErr);
            }

            public static void DumpPipes(IEnumerable<Pipes> pipess)
            {
                foreach (var pips in pipess)
                {
                    pips.Dump();
                }
            }
        }
        /// <summary>
        /// Runs the executable with the -s prefix and returns the captured standard output as
        /// lines. The exit code is ignored because throwOnError is false, and captured standard
        /// error is not returned.
        /// </summary>
        public static string[] RunAirShell(string airShellCmdLine)
        {
            string airShellExecutable = GetAirShellExecutable();
            Pipes pipes = new Pipes("airshell");
            RunProgram(airShellExecutable, airShellNeededParameters + airShellCmdLine, null, null, false, pipes);
            return pipes.GetOutputLines();
        }
        /// <summary>
        /// Starts a program without waiting and keeps it, so Kill can stop it and collect its
        /// output. With capture, output goes to memory. Without capture and without buildEnv, the
        /// program starts through the shell, since separateConsole is passed as true.
        /// </summary>
        public class RunKillableProgram
        {
            public Process process;
            private Pipes pipes;
            private Task flushTask;

            /// <summary>
            /// The pipes are drained from the start, and the drain is awaited after termination, so
            /// output written both before and during shutdown is kept. A process that ignores
            /// CloseMainWindow gets up to one second before a hard kill.
            /// </summary>
            public void Kill(out bool wasStillRunning, out string [] output)
            {
                // wasStillRunning tells the caller whether the process had to be stopped or had
                // already exited on its own.
                wasStillRunning = !process.HasExited;
                if (wasStillRunning)
                {
                    process.CloseMainWindow();
                    if (!process.HasExited)
                    {
                        if (!process.WaitForExit(1000))
                            process.Kill();
                    }
                }
                if (pipes != null)
                {
                    // The drain finishes once the child's streams close, which the exit above
                    // brings about. Only standard output is returned.
                    flushTask.Wait();
                    output = pipes.GetOutputLines();
                }
                else
                {
                    output = new string[] {};
                }
            }
            /// <summary>
            /// Stops the program and discards both the status and the output.
            /// </summary>
            public void Kill()
            {
                bool wasStillRunning;
                string[] output;
                Kill(out wasStillRunning, out output);
            }
            public RunKillableProgram(string fileName, string arguments, string workingDirectory,
                Dictionary<string, string> buildEnv = null, bool capture = true)
            {
                if (capture)
                {
                    pipes = new Pipes(fileName);
                }
                else
                {
                    pipes = null;
                }
                process = RunProgramNoWait(fileName, arguments, workingDirectory, buildEnv, pipes, true);
                // Drained while the program runs, so it is not left blocked on a full pipe.
                if (pipes != null)
                    flushTask = Task.Run(() => pipes.Flush());
            }
        }
        /// <summary>
        /// With withPause, the executable runs under cmd /c followed by &amp; pause, so the console
        /// waits for a key after the program ends. The arguments become /c "&lt;exe&gt;" -s
        /// &lt;cmdline&gt; &amp; pause, and the killable process is then cmd itself.
        /// </summary>
        public static RunKillableProgram RunKillableAirShell(string airShellCmdLine, bool capture, bool withPause)
        {
            string airShellExecutable = GetAirShellExecutable();
            string command;
            string param;
            if (withPause)
            {
                command = "cmd";
                param = "/c \"" + airShellExecutable + "\" " + airShellNeededParameters + airShellCmdLine + " & pause";
            }
            else
            {
                command = airShellExecutable;
                param = airShellNeededParameters + airShellCmdLine;
            }
            return new RunKillableProgram(command, param, null, null, capture);
        }
    }
}
