using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Xunit;

// The parts kill every process named ixrivex_encoder, so tests that start the encoder run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Monitor.Tests
{
    /// <summary>
    /// Runs each test from stubs/, where encoder\ixrivex_encoder.exe stands, as the README runs the
    /// example.
    /// </summary>
    public abstract class FromStubs
    {
        protected static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        protected static readonly string Stubs = Path.Combine(Root, "stubs");

        protected FromStubs()
        {
            Environment.CurrentDirectory = Stubs;
        }

        protected static string Data(string name)
        {
            return Path.Combine(Root, "tests", "data", name);
        }

        /// <summary>
        /// Runs a part's stream call on a BackgroundWorker as the client does, collects the progress
        /// lines, and calls onFirstLine once the first one arrives. Returns the call's text.
        /// </summary>
        protected static string Stream(Func<BackgroundWorker, DoWorkEventArgs, string> start, List<string> lines, Action<BackgroundWorker> onFirstLine = null)
        {
            string result = null;
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            var completed = new ManualResetEventSlim();
            worker.ProgressChanged += (sender, e) =>
            {
                lock (lines)
                {
                    lines.Add((string)e.UserState);
                    if (lines.Count == 1)
                        onFirstLine?.Invoke(worker);
                }
            };
            worker.DoWork += (sender, e) => result = start(worker, e);
            worker.RunWorkerCompleted += (sender, e) => completed.Set();
            worker.RunWorkerAsync();
            Assert.True(completed.Wait(TimeSpan.FromSeconds(60)), "the stream call did not return");
            return result;
        }

        protected static bool EncoderEnds()
        {
            return SpinWait.SpinUntil(() => System.Diagnostics.Process.GetProcessesByName("ixrivex_encoder").Length == 0, 10000);
        }
    }
}
