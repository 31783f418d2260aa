/*
 * Watcher that is satisfied while the current local time falls inside the time window configured
 * for today's weekday. The configuration maps each weekday to one interval, which defaults to the
 * whole day. CheckConditionForAction compares the clock against that map through
 * WatcherBase.CheckCondition. An internal constructor fixes the clock to a given instant so checks
 * can be run for a chosen moment.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatchDaysOfWeek : WatcherBase
    {
        internal class Interval
        {
            public TimeSpan From { get; private set; }
            public TimeSpan To { get; private set; }

            public Interval(TimeSpan from, TimeSpan to)
            {
                From = from;
                To = to;
            }
        }

        private readonly bool _timeForTest;

        /// <summary>
        /// Holds one interval per weekday; a day missing from the map is never in scope.
        /// </summary>
        internal readonly Dictionary<DayOfWeek, Interval> DaysToWatch = new Dictionary<DayOfWeek, Interval>();
        /// <summary>
        /// Only read when the test constructor has set _timeForTest.
        /// </summary>
        private readonly DateTime _currentTimeForTest = DateTime.MaxValue;
        private DateTime CurrentTime
        {
            get
            {
                if (_timeForTest)
                {
                    return _currentTimeForTest;
                }

                return DateTime.Now;
            }
        }

        internal WatchDaysOfWeek(XmlElement watcher, DateTime currentTimeForTest, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            ConfigureConditions(watcher, variables);
            _currentTimeForTest = currentTimeForTest;
            _timeForTest = true;
        }

        public WatchDaysOfWeek(XmlElement watcher, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            ConfigureConditions(watcher, variables);
        }

        private void ConfigureConditions(XmlElement watcher, IDictionary<string, string> variables)
        {
            // Element names are matched by their first three letters in lowercase, so 'Monday',
            // 'MON' and 'mon' all map to Monday.
            var dayMap = new Dictionary<string, DayOfWeek>() { { "mon", DayOfWeek.Monday}, {"tue", DayOfWeek.Tuesday}, {"wed", DayOfWeek.Wednesday}, {"thu", DayOfWeek.Thursday}, { "fri", DayOfWeek.Friday }, {"sat", DayOfWeek.Saturday}, {"sun", DayOfWeek.Sunday} };
            var conditions = watcher.SelectNodes("conditionParams/*");
            if (conditions == null)
            {
                IsValid = false;
                return;
            }

            foreach (XmlElement day in conditions)
            {
                // Names shorter than three letters are skipped rather than making the watcher
                // invalid.
                if (day.Name.Length >= 3)
                    {
                        string weekday = day.Name.ToLowerInvariant().Substring(0, 3);
                        // Unknown names are ignored, and when a day appears twice only its first
                        // element is used.
                        if (dayMap.ContainsKey(weekday) &&
                            !DaysToWatch.ContainsKey(dayMap[weekday]))
                        {
                            // default: whole day
                            TimeSpan from = TimeSpan.Parse("00:00:00"), to = TimeSpan.Parse("23:59:59.9999999");
                            // Any child node, including plain text, makes both from and to
                            // required. An element with no content keeps the whole-day default.
                            if (day.HasChildNodes)
                            {
                                // get from to time
                                var fromNode = day.SelectSingleNode("from") as XmlElement;
                                var toNode = day.SelectSingleNode("to") as XmlElement;
                                // Any parse failure or reversed interval stops configuration at
                                // once with IsValid false; days added before it stay in the map.
                                if (fromNode == null || !TimeSpan.TryParse(fromNode.InnerTextWithVars(variables), out from))
                                {
                                    IsValid = false;
                                    return;
                                }

                                if (toNode == null || !TimeSpan.TryParse(toNode.InnerTextWithVars(variables), out to))
                                {
                                    IsValid = false;
                                    return;
                                }

                                // invalid time interval!
                                if (from > to)
                                {
                                    // A window that crosses midnight, such as 22:00 to 02:00, is
                                    // rejected here. Equal bounds are allowed and make a window of
                                    // a single instant.
                                    IsValid = false;
                                    return;
                                }
                            }

                            DaysToWatch.Add(dayMap[weekday], new Interval(from, to));
                        }
                    }
                }

                // A configuration naming no recognised day leaves nothing to watch.
                if (DaysToWatch.Count == 0)
                {
                    IsValid = false;
                }
        }

        private bool NowIsWithinScope()
        {
            if (DaysToWatch.ContainsKey(CurrentTime.DayOfWeek))
            {
                var interval = DaysToWatch[CurrentTime.DayOfWeek];
                var now = CurrentTime.TimeOfDay;
                // Both bounds are inclusive: with Monday 08:00 to 17:00, Monday 17:00:00 is in
                // scope and 17:00:01 is not.
                return now >= interval.From && now <= interval.To;
            }

            return false;
        }

        public override ActionType CheckConditionForAction()
        {
            return CheckCondition(NowIsWithinScope);
        }

        public override string ToString()
        {
            return string.Format("Watch for scheduled weekdays and perform action '{0}'.", WatchAction);
        }
    }
}
