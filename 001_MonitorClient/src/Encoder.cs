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
    /// <summary>
    /// Runs the bundled encoder executable, which is looked up by process name and killed before
    /// every start, so only one instance is ever running.
    /// </summary>
    public static class Encoder
    {
        private static string GetEncoderDirectory()
        {
            // The path is built from the current working directory, not the assembly location, so
            // launching from another folder will not find the encoder.
            return Environment.CurrentDirectory + "\\encoder\\ixrivex_encoder.exe";
        }

        private static StreamReader StartEncoderProcess(string[] input)
        {
            // Starting a new encoder stops every process named ixrivex_encoder, including ones
            // this class did not start.
            KillEncoderProcesses();

            #region PROCESS START INFO

            Process q = new Process();
            q.StartInfo.FileName = GetEncoderDirectory();

            StringBuilder arguments = new();

            foreach (string userinput in input)
            {
                // Each argument gets a leading space and is inserted unquoted, so a value with
                // spaces splits into several arguments.
                arguments.Append($" {userinput}");
            }

            q.StartInfo.Arguments = arguments.ToString();

            q.StartInfo.RedirectStandardError = true;
            q.StartInfo.UseShellExecute = false;
            q.StartInfo.CreateNoWindow = true;

            #endregion PROCESS START INFO

            System.IO.StreamReader stream;
            if (!q.Start())
            {
                Console.WriteLine("Error starting");
                return null;
            }

            // The encoder writes its messages to standard error, so that stream is read and
            // standard output is not redirected.
            stream = q.StandardError;
            q.Close();

            return stream;
        }

        /// <summary>
        /// Returns the capture devices the encoder lists for dshow; lines before the audio header
        /// are treated as video (type 1), and lines after it as audio (type 2).
        /// </summary>
        public static List<DshowDevice> GetDshowDevices()
        {
            using var stream = StartEncoderProcess(new string[3]{
                    "-list_devices true",
                    "-f dshow",
                    "-i dummy"
                }
            );

            List<DshowDevice> dshowDevices = new List<DshowDevice>();
            int deviceTypeId = 1;
            string deviceType = "video";

            string s;
            while ((s = stream.ReadLine()) != null)
            {
                Console.WriteLine(s);

                if (s.ToString().StartsWith("[dshow"))
                {
                    if (s.ToString().Contains("DirectShow audio devices"))
                    {
                        // The header line has no quoted name, so it only switches the type and
                        // adds no device.
                        deviceTypeId = 2;
                        deviceType = "audio";
                    }

                    var match = Regex.Match(s, "\"([^\"]*)\"");
                    string deviceName = match.Groups[1].Value;

                    // Lines with no quoted text give an empty group value and are skipped.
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
        /// Blocks until the encoder closes standard error or cancellation is seen, and reports each
        /// line as progress with a fixed value of 10.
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

                Process q = new Process();
                q.StartInfo.FileName = GetEncoderDirectory();

                StringBuilder arguments = new();

                foreach (string userinput in input)
                {
                    arguments.Append($" {userinput}");
                }

                q.StartInfo.Arguments = arguments.ToString();

                q.StartInfo.CreateNoWindow = true;
                q.StartInfo.RedirectStandardError = true;
                q.StartInfo.UseShellExecute = false;
                q.StartInfo.RedirectStandardInput = true;

                #endregion PROCESS START INFO

                if (!q.Start())
                {
                    return string.Format("Error Starting Stream Process");
                }

                var stream = q.StandardError;

                string s;
                while ((s = stream.ReadLine()) != null)
                {
                    // Cancellation is checked only when a line arrives, so a silent encoder delays
                    // it until it next writes.
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        q.Kill();
                        q.Close();

                        worker.Dispose();
                        worker = null;
                        System.GC.Collect();

                        return "Process Complete";
                    }

                    worker.ReportProgress(10, s);
                }

                q.Close();

                // A normal end of output returns "Process Failed" unless cancellation was already
                // flagged.
                return e.Cancel ? "Process Complete" : "Process Failed";
            }
            catch (Exception ex)
            {
                return "Error: " + ex;
            }
        }

        public static void KillEncoderProcesses()
        {
            foreach (Process p in System.Diagnostics.Process.GetProcesses())
            {
                if (p.ProcessName == "ixrivex_encoder")
                    p.Kill();
            }
        }
    }
}
