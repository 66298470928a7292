/*
 * Lists the capture devices that the encoder reports when asked for a DirectShow device listing,
 * reading its stderr line by line through the shared Utilities helper. Both listing methods parse
 * the same output and differ only in what they return: tagged strings or DshowDevice objects.
 * StopCurrentProcess forwards to the helper, which tracks the last process it started.
 */
using Microsoft.Extensions.Logging;
using Monitor.Common.Models;
using Monitor.FFMpeg.Helpers;
using Monitor.FFMpeg.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Monitor.FFMpeg
{
    public class FFMpegClient
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Stays null under the parameterless constructor, so every method below throws until a
        /// caller assigns it.
        /// </summary>
        public Utilities utils;
        public FFMpegClient(ILogger logger)
        {
            _logger = logger;
            utils = new Utilities(_logger);
        }
        public FFMpegClient()
        {

        }
        public List<string> GetDevices()
        {
            FFMpegInput input = new FFMpegInput();
            // The helper prefixes each element with a space, giving " -list_devices true -f dshow
            // -i dummy".
            input.Args = new string[] { "-list_devices true", "-f dshow", "-i dummy" };
            using StreamReader sr = utils.StartProcess(input);
            List<string> devices = new List<string>();
            // A null reader means the start failed or threw, so an empty list comes back.
            if (sr == null) return devices;
            // Video is listed first; the tag switches to "2" at the audio header and never back,
            // so every later name counts as audio.
            string devicetype = "1";
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                System.Console.WriteLine(line);
                if (line.StartsWith("[dshow"))
                {
                    if (line.Contains("DirectShow audio devices"))
                    {
                        devicetype = "2";
                    }
                    // Takes the text inside the first pair of double quotes, so [dshow @ 0x1] "Cam
                    // A" gives Cam A; a line without quotes yields an empty string and adds
                    // nothing.
                    string deviceName = Regex.Match(line, @"""([^""]*)""").Groups[1].Value;
                    if (deviceName != String.Empty)
                    {
                        devices.Add($"{devicetype} : {deviceName}");
                    }
                }
            }
            // Drops every entry containing "@" anywhere, while an entry such as "1 : Cam A" stays.
            devices.RemoveAll(device => device.Contains("@"));
            return devices;
        }
        public List<DshowDevice> GetDshowDevices()
        {
            FFMpegInput input = new FFMpegInput();
            input.Args = new string[] { "-list_devices true", "-f dshow", "-i dummy" };
            using StreamReader sr = utils.StartProcess(input);
            List<DshowDevice> devices = new List<DshowDevice>();
            if (sr == null) return devices;
            int devicetype = 1;
            string deviceTypeName = "video";
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                System.Console.WriteLine(line);
                if (line.StartsWith("[dshow"))
                {
                    if (line.Contains("DirectShow audio devices"))
                    {
                        devicetype = 2;
                        deviceTypeName = "audio";
                    }
                    string deviceName = Regex.Match(line, @"""([^""]*)""").Groups[1].Value;
                    if (deviceName != String.Empty)
                    {
                        devices.Add(new DshowDevice()
                        {
                            DeviceTypeId = devicetype,
                            DeviceType = deviceTypeName,
                            DeviceName = deviceName
                        });
                    }
                }
            }
            devices.RemoveAll(device => device.DeviceName.Contains("@"));
            return devices;
        }
        public bool StopCurrentProcess()
        {
            // True when the helper had nothing to stop, sent the quit request, or killed at least
            // one encoder by name.
            if (utils.StopProcess()) return true;
            return false;
        }

        public delegate void ProcessCompleteCallback(bool proccessCompleted);
    }
}
