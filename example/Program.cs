/*
 * Command-line driver whose first argument picks a device listing, an encoder check or an encoder
 * run, printing each result. Utilities here resolves to the Monitor.Client class, since
 * Monitor.FFMpeg.Helpers is not imported; this project's helper is reached only through
 * client.utils.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using Monitor.Client;
using Monitor.FFMpeg;
using Monitor.FFMpeg.Models;

namespace Monitor.Example
{
    /// <summary>
    /// Calls the parts as the client does and prints what they return; run it from stubs/ so that
    /// encoder\ixrivex_encoder.exe is found (see the README).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var client = new FFMpegClient(loggerFactory.CreateLogger("Monitor"));
            // With no arguments FirstOrDefault yields null, which falls through to the usage line.
            switch (args.FirstOrDefault())
            {
                case "screens":
                    Utilities.GetVideoDevices().ForEach(Print);
                    break;
                case "audio":
                    try
                    {
                        Utilities.GetAudioDevices().ForEach(Print);
                    }
                    catch (NoAudioDevicesException ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    break;
                case "devices":
                    Console.WriteLine("Monitor.Client.Utilities.GetDshowDevices:");
                    Utilities.GetDshowDevices().ForEach(Print);
                    Console.WriteLine("Monitor.Client.Encoder.GetDshowDevices:");
                    Encoder.GetDshowDevices().ForEach(Print);
                    Console.WriteLine("FFMpegClient.GetDevices:");
                    client.GetDevices().ForEach(Console.WriteLine);
                    Console.WriteLine("FFMpegClient.GetDshowDevices:");
                    client.GetDshowDevices().ForEach(Print);
                    break;
                case "encoder":
                    Console.WriteLine($"IsEncoderPresent: {Utilities.IsEncoderPresent()}");
                    Console.WriteLine($"IsEncoderRunning: {Utilities.IsEncoderRunning()}");
                    break;
                case "stream":
                    // For "stream ffmpeg 5 -i in.mp4 out.mp4", args[1] is ffmpeg, the timeout is 5
                    // seconds and the command is "-i in.mp4 out.mp4"; fewer than three arguments
                    // throw, as does a non-numeric timeout.
                    Console.WriteLine(Stream(client, args[1], int.Parse(args[2]), string.Join(" ", args.Skip(3))));
                    break;
                case "run":
                    // Each remaining argument becomes its own Args element; prints True or False.
                    Console.WriteLine(client.utils.StartProcessNoOutput(new FFMpegInput { Args = args.Skip(1).ToArray() }));
                    break;
                default:
                    Console.WriteLine("screens | audio | devices | encoder | stream client|encoder|ffmpeg SECONDS ARGUMENTS... | run ARGUMENTS...");
                    break;
            }
        }

        private static void Print(object item)
        {
            // Reflection lets any model print each public property as "Name: value", joined by
            // commas.
            Console.WriteLine(string.Join(", ", item.GetType().GetProperties().Select(p => $"{p.Name}: {p.GetValue(item)}")));
        }

        /// <summary>
        /// Runs the command on a worker, prints its progress, cancels it after the given seconds and
        /// then stops the encoder the part's own way.
        /// </summary>
        private static string Stream(FFMpegClient client, string part, int seconds, string command)
        {
            string result = null;
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // Set from RunWorkerCompleted; a console app has no synchronization context, so that
            // handler runs on a pool thread and can signal while Main waits.
            var completed = new System.Threading.ManualResetEvent(false);
            worker.ProgressChanged += (sender, e) => Console.WriteLine(e.UserState);
            // Any part other than "client" or "encoder" uses the FFMpeg helper's
            // StartStreamProcess.
            worker.DoWork += (sender, e) => result = part == "client" ? Utilities.StartEncoderProcess(command, worker, e)
                : part == "encoder" ? Encoder.StartEncoderProcess(command, worker, e)
                : client.utils.StartStreamProcess(command, worker, e);
            worker.RunWorkerCompleted += (sender, e) => completed.Set();
            worker.RunWorkerAsync();
            // Waits up to the given seconds; if the work ends sooner the event is already set and
            // the cancel below has no effect.
            completed.WaitOne(seconds * 1000);
            worker.CancelAsync();
            // Waits without a timeout for the worker to finish, so result is assigned before it is
            // read.
            completed.WaitOne();
            // Stops the encoder only after the worker has returned.
            if (part == "client")
                Utilities.KillEncoderProcesses();
            else if (part == "encoder")
                Encoder.KillEncoderProcesses();
            else
                client.StopCurrentProcess();
            return result;
        }
    }
}
