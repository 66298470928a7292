/*
 * Tests screen and audio-endpoint listing in the client's Utilities. DISPLAY_SCALE sets the scale
 * of the screens. The audio endpoints come from a file that Endpoints writes and AUDIO_ENDPOINTS
 * names. The audio tests check how the default of each flow maps onto the three role flags. They
 * also check that a missing capture endpoint ends in NoAudioDevicesException.
 */
using System;
using System.IO;
using System.Linq;
using Monitor.Client;
using Xunit;

namespace Monitor.Tests
{
    /// <summary>
    /// Screens from Xvfb (two, with Xinerama) through the gdi32 stand-in, and audio endpoints through
    /// the NAudio.Wasapi stand-in.
    /// </summary>
    public class ScreenAndAudioTests : FromStubs
    {
        [Fact]
        public void GetVideoDevicesGivesEachScreenWithItsScale()
        {
            // A value of 125 is expected back as the factor 1.25 on every screen.
            Environment.SetEnvironmentVariable("DISPLAY_SCALE", "125");

            var devices = Utilities.GetVideoDevices();

            // Screen order is asserted, and only the first screen is primary.
            Assert.Equal(new[] { "DISPLAY1", "DISPLAY2" }, devices.Select(d => d.DisplayName));
            Assert.Equal(new[] { true, false }, devices.Select(d => d.IsPrimarySceeen));
            Assert.All(devices, d => Assert.Equal(1.25f, d.Scale));
        }

        private static void Endpoints(params string[] lines)
        {
            // Every call overwrites the same temp file, so each test sees only its own lines.
            var path = Path.Combine(Path.GetTempPath(), "monitor-tests-endpoints.txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS", path);
        }

        [Fact]
        public void GetAudioDevicesFlagsTheDefaults()
        {
            // The first endpoint of each flow is the default: Speakers for Render, Microphone for
            // Capture. A render default sets the console and multimedia flags, and a capture
            // default sets the communications flag. Later endpoints get no flags.
            Endpoints("Render Speakers", "Capture Microphone", "Render Headphones", "Capture Line In");

            var devices = Utilities.GetAudioDevices();

            Assert.Equal(new[]
            {
                "Speakers Render False True True",
                "Microphone Capture True False False",
                "Headphones Render False False False",
                "Line In Capture False False False"
            }, devices.Select(d => $"{d.DisplayName} {d.DataFlow} {d.IsDefaultCommunicationsDevice} {d.IsDefaultConsoleDevice} {d.IsDefaultMultimediaDevice}"));
        }

        [Fact]
        public void GetAudioDevicesNeedsACaptureEndpoint()
        {
            // With no Capture line, looking up the default capture endpoint throws a COMException.
            // GetAudioDevices is expected to raise NoAudioDevicesException instead.
            Endpoints("Render Speakers");

            Assert.Throws<NoAudioDevicesException>(() => Utilities.GetAudioDevices());
        }
    }
}
