using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BtMinersInTray.Watchers;
using Xunit;

namespace BtMinersInTray.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Keys carry the ${...} wrapper, so substitution replaces the whole placeholder.
        /// </summary>
        private static readonly Dictionary<string, string> Variables = new Dictionary<string, string> { { "${cpu}", "0x3" }, { "${when}", "From" } };

        [Fact]
        public void AffinityMaskIsHexadecimal()
        {
            // Masks are read as hexadecimal with or without a 0x prefix, and text that does not
            // parse yields IntPtr.Zero instead of throwing.
            Assert.Equal(new IntPtr(3), Miner.GetAffinityMask("0x3"));
            Assert.Equal(new IntPtr(0xF0), Miner.GetAffinityMask("f0"));
            Assert.Equal(IntPtr.Zero, Miner.GetAffinityMask("0xzz"));
        }

        [Fact]
        public void SpeedIsConvertedToMegaHashes()
        {
            var pattern = new Regex(@"([0-9.]+)\s*([kMGT]?)H/s");
            // The unit prefix scales to MH/s: 512.3 kH/s is 512.3 × 10^3 / 10^6 = 0.5123, while
            // the printable form keeps the matched text.
            SpeedDescriptor kilo = Miner.ParseSpeed(pattern.Match("speed 512.3 kH/s"));
            Assert.Equal(0.5123, kilo.SpeedInMegaHashes, 6);
            Assert.Equal("512.3 kH/s", kilo.PrintableSpeed);
            // With no prefix, 2 H/s is 2 / 10^6. A G prefix multiplies by 1000, so 1.5 GH/s is
            // 1500.
            Assert.Equal(2e-6, Miner.ParseSpeed(pattern.Match("2 H/s")).SpeedInMegaHashes, 12);
            Assert.Equal(1500, Miner.ParseSpeed(pattern.Match("1.5GH/s")).SpeedInMegaHashes, 6);
        }

        [Fact]
        public void VariablesAreExpandedAndMissingElementsLogged()
        {
            var writer = new TestWriter();
            var element = TestWriter.Element("<miner when='${when}'><affinity>${cpu}</affinity></miner>");
            // With the last argument true, the expanded value comes back lower-cased, so "From"
            // becomes "from".
            Assert.Equal("from", element.GetAttributeWithVars("when", Variables, true));
            string result;
            Assert.True(element.TryGetInnerTextWithVars(writer, "affinity", Variables, out result));
            Assert.Equal("0x3", result);
            // A missing element returns false and logs a config error naming it.
            Assert.False(element.TryGetInnerTextWithVars(writer, "path", Variables, out result));
            Assert.True(writer.Has("Config error in element path"));
        }

        [Fact]
        public void InvalidMinerConfigIsReported()
        {
            var writer = new TestWriter();
            // A missing path, an unknown priority and an unparseable delay must all be reported,
            // not only the first.
            var miner = new Miner(writer, TestWriter.Element("<miner id='x'><priority>Fast</priority><keepAlive conditions='process' delay='soon' /></miner>"), null, Variables);
            Assert.False(miner.IsValid);
            Assert.True(writer.Has("Config error in element path"));
            Assert.True(writer.Has("Config error in element priority"));
            Assert.True(writer.Has("Config error in element keepAlive delay"));
        }

        [Fact]
        public void WatcherActionsAreParsed()
        {
            // inner supplies the closing '>' of the start tag followed by the child elements.
            Func<string, IWatcher> create = inner => WatcherFactory.Create(TestWriter.Element("<watcher condition='runningapplication' " + inner + "</watcher>"), Variables);
            const string process = "<conditionParams><process>x</process></conditionParams>";

            IWatcher affinity = create("action='changeaffinity'>" + process + "<actionParams><affinity>${cpu}</affinity></actionParams>");
            Assert.True(affinity.IsValid);
            Assert.Equal(new IntPtr(3), affinity.Affinity);
            Assert.False(create("action='changepriority'>" + process + "<actionParams><priority>Fast</priority></actionParams>").IsValid);
            Assert.False(create("action='restartwitharguments'>" + process).IsValid);
            Assert.False(create("action='stop'>").IsValid);
            // An unknown condition yields null rather than an invalid watcher.
            Assert.Null(WatcherFactory.Create(TestWriter.Element("<watcher condition='moon' action='stop' />"), Variables));
        }

        [Fact]
        public void TimeIntervalSpansMidnight()
        {
            var element = TestWriter.Element("<watcher condition='timeinterval' action='stop'><conditionParams><from>23:00</from><to>01:00</to></conditionParams></watcher>");
            // 23:00 to 01:00 wraps past midnight, so 00:30 and 23:30 fall inside and give the
            // configured action, while 12:00 gets the opposite one.
            Assert.Equal(ActionType.Stop, new WatchTimeInterval(element, TimeSpan.Parse("00:30"), Variables).CheckConditionForAction());
            Assert.Equal(ActionType.Stop, new WatchTimeInterval(element, TimeSpan.Parse("23:30"), Variables).CheckConditionForAction());
            Assert.Equal(ActionType.Start, new WatchTimeInterval(element, TimeSpan.Parse("12:00"), Variables).CheckConditionForAction());
        }

        [Fact]
        public void DaysOfWeekKeepTheirTimeWindow()
        {
            // Full and short day names are both accepted, and a day with no from/to covers the
            // whole day, as the Sunday 23:00 check shows.
            var element = TestWriter.Element("<watcher condition='daysofweek' action='start'><conditionParams><monday><from>08:00</from><to>17:00</to></monday><sun /></conditionParams></watcher>");
            // This date is a Monday.
            var monday = new DateTime(2026, 12, 14);
            Assert.Equal(ActionType.Start, new WatchDaysOfWeek(element, monday.AddHours(9), Variables).CheckConditionForAction());
            Assert.Equal(ActionType.Stop, new WatchDaysOfWeek(element, monday.AddHours(18), Variables).CheckConditionForAction());
            Assert.Equal(ActionType.Start, new WatchDaysOfWeek(element, monday.AddDays(-1).AddHours(23), Variables).CheckConditionForAction());

            var reversed = TestWriter.Element("<watcher condition='daysofweek' action='start'><conditionParams><mon><from>17:00</from><to>08:00</to></mon></conditionParams></watcher>");
            // Unlike a time interval, a day window that starts after it ends is rejected.
            Assert.False(new WatchDaysOfWeek(reversed, Variables).IsValid);
        }

        [Fact]
        public void HumanActivitySurvivesTickWrap()
        {
            var watcher = new WatchHumanActivity(TestWriter.Element("<watcher condition='humanactivity' action='stop'><conditionParams><timeout>1</timeout></conditionParams></watcher>"), Variables);
            // The second value lies past the 32-bit wrap: 200 − 4294967000 is 496 modulo 2^32, so
            // the difference must be taken unsigned.
            Assert.True(watcher.CheckActivityDetectedFromValues(4294967000, 200));
            Assert.False(watcher.CheckActivityDetectedFromValues(1000, 2000));
            Assert.False(new WatchHumanActivity(TestWriter.Element("<watcher condition='humanactivity' action='stop'><conditionParams><timeout>0</timeout></conditionParams></watcher>"), Variables).IsValid);
        }
    }
}
