/*
 * Runs the encoder executable as a hidden child process and reads what it writes to standard
 * error. Each start first kills every process named ixrivex_encoder, then builds the argument
 * string and keeps the new Process in proc, so StopProcess acts on the latest one. The start
 * methods differ in how output is consumed: handed back as a reader, forwarded line by line to a
 * BackgroundWorker, or echoed to the console until the stream closes.
 */
using Microsoft.Extensions.Logging;
using Monitor.FFMpeg.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Monitor.FFMpeg.Helpers
{
    public class Utilities
    {
        private ILogger _logger;
        /// <summary>
        /// Replaced on each start; StopProcess writes to its standard input.
        /// </summary>
        private Process proc;

        public Utilities(ILogger logger)
        {
            _logger = logger;

        }
        public StreamReader StartProcess(FFMpegInput input)
        {
            try
            {
                CheckForAndKillFFMpegProcesses();
                proc = new Process();
                proc.StartInfo.FileName = GetFFMpegPath();
                // Each argument gets a leading space, so { "-f dshow", "-i dummy" } becomes " -f
                // dshow -i dummy"; nothing is quoted, so an argument containing spaces splits into
                // several tokens.
                StringBuilder sb = new StringBuilder();
                foreach (var arg in input.Args)
                {
                    sb.Append($" {arg}");
                }
                proc.StartInfo.Arguments = sb.ToString();
                // Only standard error is redirected here, so a later StopProcess cannot write to
                // this process and falls back to killing by name.
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                if (!proc.Start())
                {
                    System.Console.WriteLine("Error starting");
                    return null;
                }
                StreamReader sr = proc.StandardError;
                proc.Close();
                return sr;
            }
            catch (Exception e)
            {
                _logger.LogError("{0}: {1}", $"StartProcess", e);
                return null;
            }
        }
        public string StartStreamProcess(string streamCommand, BackgroundWorker worker, DoWorkEventArgs e)
        {
            try
            {
                CheckForAndKillFFMpegProcesses();
                FFMpegInput input = new FFMpegInput();
                input.Args = new string[] { streamCommand };
                proc = new Process();
                proc.StartInfo.FileName = GetFFMpegPath();
                StringBuilder sb = new StringBuilder();
                foreach (var arg in input.Args)
                {
                    sb.Append($" {arg}");
                }
                proc.StartInfo.Arguments = sb.ToString();
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.UseShellExecute = false;
                // Input is redirected so StopProcess can send the quit command to this process.
                proc.StartInfo.RedirectStandardInput = true;
                if (!proc.Start())
                {
                    return $"Error Starting Stream Process";
                }
                StreamReader sr = proc.StandardError;
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Cancellation is checked only when a new stderr line arrives, so a silent
                    // encoder delays the cancel until it writes again.
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        worker.Dispose();
                        worker = null;
                        GC.Collect();
                        // Returns without closing proc, leaving the encoder running for the caller
                        // to stop through StopProcess or by name.
                        return "Process Complete";
                    }
                    worker.ReportProgress(10, line);
                }
                proc.Close();
                if (e.Cancel)
                {
                    return "Process Complete";
                }
                // Reaching the end of stderr without a cancel request counts as failure.
                return "Process Failed";
            }
            catch (Exception ex)
            {
                return $"Error: {ex}";
            }
        }
        public bool StartProcessNoOutput(FFMpegInput input)
        {
            try
            {
                CheckForAndKillFFMpegProcesses();
                proc = new Process();
                proc.StartInfo.FileName = GetFFMpegPath();
                StringBuilder sb = new StringBuilder();
                foreach (var arg in input.Args)
                {
                    sb.Append($" {arg}");
                }
                proc.StartInfo.Arguments = sb.ToString();
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardInput = true;
                if (!proc.Start())
                {
                    System.Console.WriteLine("Error starting");
                    return false;
                }
                StreamReader sr = proc.StandardError;
                string line;
                // Blocks until the encoder closes its standard error; true means only that it
                // started and its output was drained, not that it succeeded.
                while ((line = sr.ReadLine()) != null)
                {
                    System.Console.WriteLine(line);
                }
                proc.Close();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("{0}: {1}", $"StartProcessNoOutput", e);
                return false;
            }
        }
        public bool StopProcess()
        {
            try
            {
                // With no process started yet, nothing is written and the method still reports
                // true.
                if (proc != null)
                {
                    // Asks the encoder to quit by typing q on its standard input; the call does
                    // not wait for it to exit.
                    proc.StandardInput.WriteLine("q\n");
                }
                return true;
            }
            catch (InvalidOperationException ioe)
            {
                Process[] processes = Process.GetProcesses();
                int processFound = 0;
                foreach (Process process in processes)
                {
                    if (process.ProcessName == "ixrivex_encoder")
                    {
                        _logger.LogInformation($"Found ixrivex_encoder process and killing {ioe}");
                        process.Kill();
                        processFound++;
                    }
                }
                if (processFound > 0) return true;
                return false;
            }
            catch (Exception e)
            {
                _logger.LogError("{0}: {1}", $"StopProcess", e);
                return false;
            }
        }
        private void CheckForAndKillFFMpegProcesses()
        {
            try
            {
                Process[] processes = Process.GetProcesses();
                // Matches by name, so encoders not started here are killed too; any failure is
                // logged, ends the loop, and the start still goes ahead.
                foreach (Process process in processes)
                {
                    if (process.ProcessName == "ixrivex_encoder")
                    {
                        _logger.LogInformation("Found ixrivex_encoder process and killing");
                        process.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("{0}: {1}", $"CheckForAndKillFFMpegProcesses", e);
            }
        }
        private string GetFFMpegPath()
        {
            // Relative to the working directory, not the executable's folder, so the caller must
            // start where encoder\ixrivex_encoder.exe exists.
            return $"{Environment.CurrentDirectory}\\encoder\\ixrivex_encoder.exe";
        }
    }
}
