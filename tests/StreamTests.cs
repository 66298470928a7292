/*
 * Starts encoder processes through the client's Utilities, Encoder, FFMpegClient.utils and the
 * FFMpeg helper. Streams run on a BackgroundWorker through Stream, and the tests check the
 * returned status text, the reported lines and which processes are left. Most streams use Endless,
 * which never ends by itself, so they stop only by cancel, quit or kill. Tests that leave an
 * encoder running end it and wait on EncoderEnds, because later tests count processes by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using Monitor.Client;
using Monitor.FFMpeg;
using Monitor.FFMpeg.Models;
using Xunit;
using FFMpegUtilities = Monitor.FFMpeg.Helpers.Utilities;

namespace Monitor.Tests
{
    /// <summary>
    /// Streaming and stopping the encoder, which the stand-in runs through Debian's ffmpeg.
    /// </summary>
    public class StreamTests : FromStubs
    {
        /// <summary>
        /// -re paces the unbounded testsrc input in real time, and "-f null -" discards the output,
        /// so the process runs until it is stopped.
        /// </summary>
        private const string Endless = "-re -f lavfi -i testsrc -f null -";

        [Fact]
        public void ClientStreamReportsLinesUntilCancelled()
        {
            var lines = new List<string>();

            // Cancelling on the first line makes the call return "Process Complete". Every encoder
            // is then killed so that none outlives the test.
            var result = Stream((worker, e) => Utilities.StartEncoderProcess(Endless, worker, e), lines, worker => worker.CancelAsync());

            Assert.Equal("Process Complete", result);
            Assert.Contains(lines, line => line.StartsWith("ffmpeg version"));
            Utilities.KillEncoderProcesses();
            Assert.True(EncoderEnds());
        }

        [Fact]
        public void EncoderStreamThatEndsByItselfFails()
        {
            var lines = new List<string>();

            // The one-second input ends the process by itself. An exit that no cancel caused is
            // reported as "Process Failed".
            var result = Stream((worker, e) => Encoder.StartEncoderProcess("-f lavfi -i testsrc=duration=1 -f null -", worker, e), lines);

            Assert.Equal("Process Failed", result);
            Assert.NotEmpty(lines);
        }

        [Fact]
        public void MissingEncoderReturnsTheError()
        {
            // No encoder is found here, so the call must return text beginning "Error: " rather
            // than throw.
            Environment.CurrentDirectory = Path.GetTempPath();

            var result = Stream((worker, e) => new FFMpegClient(NullLogger.Instance).utils.StartStreamProcess(Endless, worker, e), new List<string>());

            Assert.StartsWith("Error: ", result);
        }

        [Fact]
        public void StopCurrentProcessSendsQuit()
        {
            var client = new FFMpegClient(NullLogger.Instance);
            var lines = new List<string>();

            // StopCurrentProcess must succeed on the first line. The "[q] command received" line
            // shows the quit reached the process, and that ending also returns "Process Failed".
            var result = Stream((worker, e) => client.utils.StartStreamProcess(Endless, worker, e), lines, worker => Assert.True(client.StopCurrentProcess()));

            Assert.Equal("Process Failed", result);
            Assert.Contains(lines, line => line.Contains("[q] command received"));
        }

        [Fact]
        public void StopCurrentProcessKillsByNameWhenItCannotSendQuit()
        {
            var client = new FFMpegClient(NullLogger.Instance);
            // This client has only run GetDevices, and the stream below belongs to another client.
            // StopCurrentProcess must still return true, and the running encoder must end.
            client.GetDevices();
            Stream((worker, e) => new FFMpegClient(NullLogger.Instance).utils.StartStreamProcess(Endless, worker, e), new List<string>(), worker => worker.CancelAsync());

            Assert.True(client.StopCurrentProcess());
            Assert.True(EncoderEnds());
        }

        [Fact]
        public void KillEncoderProcessesEndsTheEncoderThatACancelLeavesRunning()
        {
            // A cancel returns from the call but leaves the encoder running, as the next line
            // asserts.
            Stream((worker, e) => new FFMpegClient(NullLogger.Instance).utils.StartStreamProcess(Endless, worker, e), new List<string>(), worker => worker.CancelAsync());
            Assert.NotEmpty(Process.GetProcessesByName("ixrivex_encoder"));

            Encoder.KillEncoderProcesses();

            Assert.True(EncoderEnds());
            // Once none is left, IsEncoderRunning gives false with the message "No processes
            // running".
            Assert.Equal((false, "No processes running"), Utilities.IsEncoderRunning());
        }

        [Fact]
        public void StartProcessNoOutputRunsToTheEnd()
        {
            var output = Path.Combine(Path.GetTempPath(), "monitor-tests-sine.wav");
            // Deleting first stops a file left from an earlier run from passing the size check.
            File.Delete(output);

            // The call returns true only after the process has run to the end, and the file size
            // shows that audio was written.
            Assert.True(new FFMpegUtilities(NullLogger.Instance).StartProcessNoOutput(new FFMpegInput { Args = new[] { "-f lavfi", "-i sine=duration=1", output } }));
            Assert.True(new FileInfo(output).Length > 80000);
        }

        [Fact]
        public void IsEncoderPresentOnlyWhereTheEncoderStands()
        {
            // Presence is judged from the current directory, so the same call flips once the
            // directory leaves stubs.
            Assert.True(Utilities.IsEncoderPresent());
            Environment.CurrentDirectory = Path.GetTempPath();
            Assert.False(Utilities.IsEncoderPresent());
        }
    }
}
