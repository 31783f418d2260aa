using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BtMinersInTray.Watchers;
using Xunit;

namespace BtMinersInTray.Tests
{
    public class MinerTests
    {
        private static readonly Dictionary<string, string> NoVariables = new Dictionary<string, string>();

        private static Miner NewMiner(TestWriter writer, string arguments, string inner = "")
        {
            return new Miner(writer, TestWriter.MinerElement("m", arguments, inner), null, NoVariables);
        }

        [Fact]
        public void StartedMinerWritesBothStreamsAndStopsOnCtrlC()
        {
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "3.5 k");
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            int openBefore = Directory.GetFileSystemEntries("/proc/self/fd").Length;

            miner.Start();
            Assert.True(miner.IsRunning);
            // Only the two read ends stay open here; the miner's pipe ends are closed on start.
            Assert.True(Directory.GetFileSystemEntries("/proc/self/fd").Length - openBefore <= 2);
            Assert.True(TestWriter.WaitFor(() => writer.Has("speed 3.5 kH/s", EntryType.StdOut)));
            Assert.True(writer.Has("Miner started at 3.5 kH/s", EntryType.StdErr));

            miner.Stop(false, true);
            Assert.False(miner.IsRunning);
            Assert.True(writer.Has("Ctrl+C received", EntryType.StdOut));
            Assert.True(writer.Has("Miner ended with exit code 130."));
        }

        [Fact]
        public void RunningApplicationWatcherSuspendsMinerWhileProcessRuns()
        {
            string sleeper = Path.Combine(Path.GetTempPath(), "btwatchsleep");
            File.Copy("/bin/sleep", sleeper, true);
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "1 M", "<watcher condition='runningapplication' action='stop'><conditionParams><process>btwatchsleep</process></conditionParams></watcher>");
            var actions = new List<ActionType>();
            miner.MinerStateChanged += (sender, e) => actions.Add(e.EventAction);

            miner.Start();
            miner.CheckStatus();
            Assert.True(miner.IsRunning);
            using (Process sleep = Process.Start(sleeper, "2"))
            {
                Assert.True(TestWriter.WaitFor(() => miner.SuspendedByWatcher, 1500, miner.CheckStatus));
                Assert.False(miner.IsRunning);
                sleep.WaitForExit();
            }
            Assert.True(TestWriter.WaitFor(() => miner.IsRunning, 1500, miner.CheckStatus));
            Assert.Equal(new List<ActionType> { ActionType.Stop, ActionType.Start }, actions);
            Assert.True(writer.Has("Miner suspended by a watcher.", EntryType.Watcher));

            miner.Stop(false, true);
            Assert.False(miner.SuspendedByWatcher);
        }

        [Fact]
        public void WatcherResultsCombine()
        {
            const string allDay = "<conditionParams><from>00:00</from><to>23:59:59.9999999</to></conditionParams>";
            var writer = new TestWriter();
            Miner stopAndStart = NewMiner(writer, "1 M",
                "<watcher condition='timeinterval' action='start'>" + allDay + "</watcher><watcher condition='timeinterval' action='stop'>" + allDay + "</watcher>");
            stopAndStart.Start();
            stopAndStart.CheckStatus();
            Assert.True(stopAndStart.SuspendedByWatcher);

            Miner restarted = NewMiner(writer, "1 M",
                "<watcher condition='timeinterval' action='restartwitharguments'>" + allDay + "<actionParams><arguments>7</arguments></actionParams></watcher>");
            var actions = new List<ActionType>();
            restarted.MinerStateChanged += (sender, e) => actions.Add(e.EventAction);
            restarted.Start();
            restarted.CheckStatus();
            restarted.CheckStatus();
            Assert.Equal(new List<ActionType> { ActionType.RestartWithArgs }, actions);
            Assert.True(writer.Has("Starting miner: " + TestWriter.MinerScript + " 1 M 7"));
            restarted.Stop(false, true);
        }

        [Fact]
        public void PriorityResetRestoresConfiguredPriority()
        {
            string sleeper = Path.Combine(Path.GetTempPath(), "btprioritysleep");
            File.Copy("/bin/sleep", sleeper, true);
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "1 M", "<priority>BelowNormal</priority><watcher condition='runningapplication' action='changepriority'>" +
                "<conditionParams><process>btprioritysleep</process></conditionParams><actionParams><priority>Idle</priority></actionParams></watcher>");
            miner.Start();
            using (Process sleep = Process.Start(sleeper, "2"))
            {
                Assert.True(TestWriter.WaitFor(() => writer.Has("Priority changed by a watcher to Idle", EntryType.Watcher), 1500, miner.CheckStatus));
                sleep.WaitForExit();
            }
            Assert.True(TestWriter.WaitFor(() => writer.Has("Priority reset to BelowNormal", EntryType.Watcher), 1500, miner.CheckStatus));
            miner.Stop(false, true);
        }

        [Fact]
        public void InvalidWatchersAreLeftOut()
        {
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "1 M", "<watcher condition='moonphase' action='stop' /><watcher condition='runningapplication' action='jump'><conditionParams><process>x</process></conditionParams></watcher>");
            Assert.True(miner.IsValid);
            Assert.True(writer.Has("Config error in watcher with condition 'moonphase'"));
            Assert.True(writer.Has("Config error in watcher with condition 'runningapplication'"));
        }

        [Fact]
        public void MinerThatEndsIsRestartedByKeepAlive()
        {
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "1 M 1", "<keepAlive conditions='process' delay='no' />");
            var hits = new List<KeepAliveConditions>();
            miner.KeepAliveHit += (sender, e) => hits.Add(e.Condition);

            miner.Start();
            Assert.True(TestWriter.WaitFor(() => hits.Count > 0, 5000, miner.CheckStatus));
            Assert.Equal(KeepAliveConditions.Process, hits[0]);
            Assert.True(writer.Has("Miner ended with exit code 0."));
            Assert.True(miner.IsRunning);
            miner.Stop(false, true);
        }

        [Fact]
        public void SilentMinerHitsOutputConditionAndStaysStoppedForever()
        {
            var writer = new TestWriter();
            var miner = new Miner(writer, TestWriter.Element("<miner id='s'><path>/bin/sleep</path><arguments>30</arguments><keepAlive conditions='output' timeout='1' delay='forever' /></miner>"), null, NoVariables);
            var hits = new List<KeepAliveConditions>();
            miner.KeepAliveHit += (sender, e) => hits.Add(e.Condition);

            miner.Start();
            Assert.True(TestWriter.WaitFor(() => hits.Count > 0, 5000, miner.CheckStatus));
            Assert.Equal(KeepAliveConditions.Output, hits[0]);
            miner.CheckStatus();
            Assert.False(miner.IsRunning);
        }

        [Fact]
        public void SlowMinerHitsHashRateConditionAndRestartsAfterDelay()
        {
            var writer = new TestWriter();
            Miner miner = NewMiner(writer, "500 k", "<hashRate>([0-9.]+)\\s*([kMGT]?)H/s</hashRate><keepAlive conditions='hashrate' timeout='2' minSpeed='1' delay='1' />");
            var hits = new List<KeepAliveConditions>();
            miner.KeepAliveHit += (sender, e) => hits.Add(e.Condition);

            miner.Start();
            Assert.True(TestWriter.WaitFor(() => hits.Count > 0, 5000, miner.CheckStatus));
            Assert.Equal(KeepAliveConditions.HashRate, hits[0]);
            Assert.Equal(0.5, miner.LastSpeed.SpeedInMegaHashes, 6);
            Assert.False(miner.IsRunning);
            Assert.True(TestWriter.WaitFor(() => miner.IsRunning, 3000, miner.CheckStatus));
            miner.Stop(false, true);
        }
    }
}
