/*
 * Checks the device lists that three parsers build from a text file named by ENCODER_DSHOW_LIST:
 * the client's Utilities, Encoder and FFMpegClient. Each test points that variable at a file under
 * tests/data before calling a parser. The base constructor has already moved the working directory
 * to stubs. Results are compared as whole arrays, so both the order and the content of the entries
 * count.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Client;
using Monitor.Common.Models;
using Monitor.FFMpeg;
using Xunit;

namespace Monitor.Tests
{
    /// <summary>
    /// Device listings that the encoder stand-in prints from ENCODER_DSHOW_LIST.
    /// </summary>
    public class DshowDeviceTests : FromStubs
    {
        private static string[] Describe(System.Collections.Generic.List<DshowDevice> devices)
        {
            // Flattens each device to "type id, type, name", so one array comparison covers all
            // three fields.
            return devices.Select(d => $"{d.DeviceTypeId} {d.DeviceType} {d.DeviceName}").ToArray();
        }

        [Fact]
        public void ClientUtilitiesReadSuffixesAndFileCameras()
        {
            // The expected order is asserted too: the camera, with type id 3, comes first. The
            // single video entry follows, then the three audio entries.
            Environment.SetEnvironmentVariable("ENCODER_DSHOW_LIST", Data("dshow-suffixed.txt"));

            Assert.Equal(new[]
            {
                "3 camera Integrated Camera",
                "1 video screen-capture-recorder",
                "2 audio Microphone Array (Realtek(R) Audio)",
                "2 audio Webcam Microphone (USB Audio)",
                "2 audio Line In (High Definition Audio)"
            }, Describe(Utilities.GetDshowDevices()));
        }

        [Fact]
        public void AudioHeaderSwitchesEncoderAndFFMpegListingsToAudio()
        {
            Environment.SetEnvironmentVariable("ENCODER_DSHOW_LIST", Data("dshow-headers.txt"));
            // Both parsers read the same file and must give this same array, so Encoder and
            // FFMpegClient have to agree entry for entry.
            var expected = new[] { "1 video Integrated Camera", "2 audio Microphone (Realtek(R) Audio)" };

            Assert.Equal(expected, Describe(Encoder.GetDshowDevices()));
            Assert.Equal(expected, Describe(new FFMpegClient(NullLogger.Instance).GetDshowDevices()));
        }

        [Fact]
        public void FFMpegGetDevicesGivesTypeAndName()
        {
            Environment.SetEnvironmentVariable("ENCODER_DSHOW_LIST", Data("dshow-headers.txt"));

            // GetDevices gives each entry as its type id, " : " and its name, in the same order as
            // the dshow listing.
            Assert.Equal(new[] { "1 : Integrated Camera", "2 : Microphone (Realtek(R) Audio)" }, new FFMpegClient(NullLogger.Instance).GetDevices());
        }

        [Fact]
        public void FFMpegListingsAreEmptyWhereNoEncoderStands()
        {
            // Outside stubs no encoder is found, and both listings must then come back empty
            // rather than throw. xUnit builds a new instance per test, so the next test starts in
            // stubs again.
            Environment.CurrentDirectory = System.IO.Path.GetTempPath();

            Assert.Empty(new FFMpegClient(NullLogger.Instance).GetDevices());
            Assert.Empty(new FFMpegClient(NullLogger.Instance).GetDshowDevices());
        }
    }
}
