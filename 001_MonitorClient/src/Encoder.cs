/*
 * Runs an external encoder executable from the working directory and reads what it writes to
 * standard error. One path lists DirectShow capture devices by parsing quoted names out of that
 * output. The other runs a stream command on a BackgroundWorker and forwards each output line as
 * progress until the output ends or cancellation is requested. Both start paths first kill running
 * encoder processes by name, so a new start ends any earlier run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Monitor.Common.Models;

namespace Monitor.Client
{
    public static class Encoder
    {
        /// <summary>
        /// The path is built from the current working directory rather than the executable's
        /// location, so it changes if the process's working directory changes.
        /// </summary>
        private static string GetEncoderPath()
        {
            return Environment.CurrentDirectory + "\\encoder\\ixrivex_encoder.exe";
        }

        private static StreamReader StartEncoderProcess(string[] input)
        {
            // Starting a new encoder stops every process named ixrivex_encoder, including ones
            // this class did not start.
            KillEncoderProcesses();

            #region PROCESS START INFO

            Process process = new Process();
            process.StartInfo.FileName = GetEncoderPath();

            StringBuilder arguments = new();

            // Each argument is prefixed with a space and appended unchanged, so one element may
            // hold several switches, as in "-f dshow".
            foreach (string userinput in input)
            {
                arguments.Append($" {userinput}");
            }

            process.StartInfo.Arguments = arguments.ToString();

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            #endregion PROCESS START INFO

            System.IO.StreamReader stream;
            // On a failed start the method returns null instead of a reader.
            if (!process.Start())
            {
                Console.WriteLine("Error starting");
                return null;
            }

            stream = process.StandardError;
            process.Close();

            return stream;
        }

        public static List<DshowDevice> GetDshowDevices()
        {
            using var stream = StartEncoderProcess(new string[3]{
                    "-list_devices true",
                    "-f dshow",
                    "-i dummy"
                }
            );

            List<DshowDevice> dshowDevices = new List<DshowDevice>();
            // Devices are tagged as video (1) until the audio header line appears; every later
            // device is tagged audio (2).
            int deviceTypeId = 1;
            string deviceType = "video";

            string s;
            while ((s = stream.ReadLine()) != null)
            {
                Console.WriteLine(s);

                if (s.StartsWith("[dshow"))
                {
                    if (s.Contains("DirectShow audio devices"))
                    {
                        deviceTypeId = 2;
                        deviceType = "audio";
                    }

                    // Takes the first double-quoted text on the line, so a line such as [dshow @
                    // 01] "Cam A" (video) yields "Cam A"; lines without quotes give an empty group
                    // and are skipped below.
                    var match = Regex.Match(s, "\"([^\"]*)\"");
                    string deviceName = match.Groups[1].Value;

                    if (deviceName != string.Empty)
                    {
                        dshowDevices.Add(new DshowDevice
                        {
                            DeviceTypeId = deviceTypeId,
                            DeviceType = deviceType,
                            DeviceName = deviceName
                        });
                    }
                }
            }

            // Remove devices whose name contains '@'.
            dshowDevices.RemoveAll(device => device.DeviceName.Contains("@"));

            return dshowDevices;
        }


        /// <summary>
        /// Blocks while reading, so it is meant to run inside the worker's DoWork handler; the
        /// returned text is the outcome message.
        /// </summary>
        public static string StartEncoderProcess(string streamCommand, BackgroundWorker worker, DoWorkEventArgs e)
        {
            try
            {
                KillEncoderProcesses();

                string[] input = new string[1]
                {
                    streamCommand
                };

                #region PROCESS START INFO

                Process process = new Process();
                process.StartInfo.FileName = GetEncoderPath();

                StringBuilder arguments = new();

                foreach (string userinput in input)
                {
                    arguments.Append($" {userinput}");
                }

                process.StartInfo.Arguments = arguments.ToString();

                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;

                #endregion PROCESS START INFO

                if (!process.Start())
                {
                    return "Error Starting Stream Process";
                }

                var stream = process.StandardError;

                string s;
                while ((s = stream.ReadLine()) != null)
                {
                    // Cancellation is only checked when a new line arrives, so a silent encoder
                    // keeps running until it prints again or exits.
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        process.Kill();
                        process.Close();

                        worker.Dispose();
                        worker = null;
                        System.GC.Collect();

                        return "Process Complete";
                    }

                    // Every output line is reported with a fixed progress value of 10; the text
                    // itself travels in UserState.
                    worker.ReportProgress(10, s);
                }

                process.Close();

                // When the output ends without cancellation, e.Cancel is still false here unless
                // set elsewhere, so a normal exit reports "Process Failed".
                return e.Cancel ? "Process Complete" : "Process Failed";
            }
            catch (Exception ex)
            {
                // Any exception, including one from killing or reporting, is turned into a
                // returned message rather than rethrown.
                return "Error: " + ex;
            }
        }

        public static void KillEncoderProcesses()
        {
            foreach (Process p in System.Diagnostics.Process.GetProcesses())
            {
                // ProcessName omits the ".exe" extension, which is why the bare name is compared.
                if (p.ProcessName == "ixrivex_encoder")
                    p.Kill();
            }
        }
    }
}
