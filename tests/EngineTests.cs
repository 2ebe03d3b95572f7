/*
 * Runs the embedded engine host end to end and records every event it raises as a pipe-joined
 * string, so assertions can split fields by position. Host callbacks append under a lock while the
 * test thread polls with Mark, Since and WaitFor. Passing a mark makes a wait look only at events
 * recorded after it, so an earlier event can't satisfy a later wait. The single test starts the
 * host and waits for one complete DPO-pair unit. It then drives schedule, pause, resume and stop,
 * checking the status lines and which events follow each command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AuraGraphiteStudio.Core;
using Xunit;

namespace AuraGraphiteStudio.Tests
{
    public class EngineTests
    {
        // Every event the host raises, as "kind|arg|arg…", in arrival order.
        private readonly List<string> _events = new List<string>();

        /// <summary>
        /// The host calls this from its event threads, so the list is locked; Mark and Since take
        /// the same lock.
        /// </summary>
        private void Add(params object[] parts)
        {
            lock (_events) _events.Add(string.Join("|", parts));
        }

        /// <summary>
        /// The index of the next event to arrive; Since and WaitFor given this value skip
        /// everything already recorded.
        /// </summary>
        private int Mark()
        {
            lock (_events) return _events.Count;
        }

        private List<string> Since(int mark)
        {
            lock (_events) return _events.Skip(mark).ToList();
        }

        /// <summary>The first event at or after <paramref name="mark"/> that starts with the prefix; a broken engine fails here instead of hanging.</summary>
        private string[] WaitFor(string prefix, int mark = 0, int timeoutMs = 15000)
        {
            // Polls every 50 ms until a wall-clock deadline. The returned array is the event split
            // on '|', so element 0 is the kind and each handler argument follows in order.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < until)
            {
                string hit = Since(mark).FirstOrDefault(e => e.StartsWith(prefix, StringComparison.Ordinal));
                if (hit != null)
                    return hit.Split('|');
                Thread.Sleep(50);
            }
            // The failure message lists every event since the start, not just since the mark, to
            // show what the engine did instead.
            throw new Xunit.Sdk.XunitException("No '" + prefix + "' event. Got:\n" + string.Join("\n", Since(0)));
        }

        [Fact]
        public void Engine_RunsDpoUnit_ObeysScheduleAndPause_StopsWorker()
        {
            // A fresh data directory for each run, removed in the finally block.
            string data = Path.Combine(Path.GetTempPath(), "aura_engine_" + Guid.NewGuid().ToString("N"));
            var host = new EmbeddedGraphiteHost(AppDomain.CurrentDomain.BaseDirectory, data);
            host.OnLog += t => Add("log", t);
            host.OnStatus += t => Add("status", t);
            host.OnProgress += (p, t) => Add("progress", p, t);
            host.OnGpu += (n, t, u, tot) => Add("gpu", n, t, u, tot);
            host.OnGovernor += (turbo, idle, duty, label) => Add("gov", turbo, idle, duty, label);
            host.OnCounters += (s, st, d) => Add("counters", s, st, d);
            host.OnWorkStart += (tier, units) => Add("start", tier, units);
            host.OnWorkDone += (tier, units, sha, turbo, receipt) => Add("done", tier, units, sha, turbo, receipt);
            try
            {
                host.SendSchedule(true, 1, 8, 0); // the window's button before the engine runs: dropped
                host.Start();
                host.Start(); // a second start while the worker runs starts nothing

                WaitFor("status|Запуск движка");
                string[] gpu = WaitFor("gpu|");
                // gpu[4] is the handler's last argument. Either it is positive, or the name in
                // gpu[1] begins with CPU.
                Assert.True(int.Parse(gpu[4]) > 0 || gpu[1].StartsWith("CPU"), string.Join("|", gpu)); // a card's figures, or CPU mode
                string[] start = WaitFor("start|datanode_dpo_pair|");
                // The unit count announced at start must reappear at done, as pairs= in the
                // receipt, in the 100% progress line and as the last counters field.
                int units = int.Parse(start[2]);
                string[] done = WaitFor("done|datanode_dpo_pair|");
                Assert.Equal(units, int.Parse(done[2]));
                // The third done argument must be exactly 64 lowercase hex characters.
                Assert.Matches("^[0-9a-f]{64}$", done[3]);
                Assert.Contains("pairs=" + units, done[5]);
                Assert.Contains(Since(0), e => e == "progress|100|DPO-пары: " + units + "/" + units + " · блок #1");
                Assert.Contains(Since(0), e => e.StartsWith("counters|") && e.EndsWith("|" + units));
                // Exactly one start event so far shows that the second Start call launched no
                // second worker.
                Assert.Single(Since(0), e => e.StartsWith("start|"));

                // A night window around the current hour turns the governor to turbo at 100%.
                int mark = Mark();
                int hour = DateTime.Now.Hour;
                // The window runs from the current hour to two hours later and wraps past
                // midnight; at 23 it is 23 to 1.
                host.SendSchedule(true, hour, (hour + 2) % 24, 0);
                string[] gov = WaitFor("gov|", mark);
                // Fields 1 and 3 are the handler's turbo and duty arguments.
                Assert.Equal(new[] { "True", "100" }, new[] { gov[1], gov[3] });

                mark = Mark();
                host.SendCommand(new { cmd = "pause" });
                WaitFor("status|На паузе", mark);
                Thread.Sleep(4500); // longer than the worker's rest between units
                Assert.DoesNotContain(Since(mark), e => e.StartsWith("start|") || e.StartsWith("progress|"));

                mark = Mark();
                host.SendCommand(new { cmd = "resume" });
                WaitFor("status|Работа возобновлена", mark);
                // A new unit must begin within 5 seconds of resuming.
                WaitFor("start|datanode_dpo_pair|", mark, 5000);

                mark = Mark();
                host.Stop();
                // Exit code 0 in this log line shows that the worker process ended normally on
                // Stop.
                WaitFor("log|[ENGINE] Процесс движка завершён (код 0)", mark, 5000);
                host.SendCommand(new { cmd = "resume" }); // after the worker is gone: dropped
            }
            finally
            {
                // Stop runs again here so that a failed assertion still shuts the worker down. The
                // delete swallows IOException so that cleanup can't replace the test's own
                // failure.
                host.Stop();
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }
    }
}
