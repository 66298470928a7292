// Stand-in for NAudio.Wasapi's Core Audio API, which calls COM through ole32.dll and so cannot run
// under Mono. It has only the members Monitor.Client.Utilities calls. The active endpoints come from
// the text file that the setting AUDIO_ENDPOINTS names, one a line: its flow (Render or Capture), a
// space and its friendly name. The default endpoint of a flow, for every role, is the first of that
// flow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    public enum DeviceState
    {
        Active = 1
    }

    public class MMDevice : IDisposable
    {
        public string ID { get; set; }
        public string DeviceFriendlyName { get; set; }
        public DataFlow DataFlow { get; set; }

        /// <summary>
        /// Holds nothing to release; the real one releases its COM object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        private const int ElementNotFound = unchecked((int)0x80070490);

        /// <summary>
        /// Every endpoint in the file is active, so only the flow is filtered.
        /// </summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var path = Environment.GetEnvironmentVariable("AUDIO_ENDPOINTS");
            var lines = string.IsNullOrEmpty(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
            var devices = new List<MMDevice>();
            for (int i = 0; i < lines.Length; i++)
            {
                var parts = lines[i].Trim().Split(new[] { ' ' }, 2);
                if (parts[0] == string.Empty)
                {
                    continue;
                }
                var flow = (DataFlow)Enum.Parse(typeof(DataFlow), parts[0], true);
                if (dataFlow == DataFlow.All || dataFlow == flow)
                {
                    devices.Add(new MMDevice
                    {
                        ID = $"{{0.0.{(int)flow}.00000000}}.{{{i + 1}}}",
                        DeviceFriendlyName = parts.Length > 1 ? parts[1] : string.Empty,
                        DataFlow = flow
                    });
                }
            }
            return devices;
        }

        /// <summary>
        /// Throws as Windows does, with E_NOTFOUND, when the flow has no active endpoint.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var device = EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault();
            if (device == null)
            {
                throw new COMException("Element not found.", ElementNotFound);
            }
            return device;
        }

        public void Dispose()
        {
        }
    }
}
