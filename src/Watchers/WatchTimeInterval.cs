/*
 * Watcher that is satisfied while the local time of day lies between a configured from and to
 * time, both inclusive. A from later than to means a window spanning midnight. An internal
 * constructor fixes the time of day so checks can be run for a chosen moment.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatchTimeInterval : WatcherBase
    {
        private readonly bool _timeForTest;

        private TimeSpan FromTime { get; set; }
        private TimeSpan ToTime { get; set; }
        private TimeSpan CurrentTime
        {
            get
            {
                if (_timeForTest)
                {
                    return _currentTimeForTest;
                }

                return DateTime.Now.TimeOfDay;
            }
        }

        /// <summary>
        /// Serves as the last moment of the day when a midnight-spanning window is split into two
        /// ranges.
        /// </summary>
        private readonly TimeSpan BeforeMidnight = TimeSpan.Parse("23:59:59.9999999");
        private readonly TimeSpan AtMidnight = TimeSpan.Parse("00:00:00.0000");
        private readonly TimeSpan _currentTimeForTest = TimeSpan.MaxValue;

        internal WatchTimeInterval(XmlElement watcher, TimeSpan currentTimeForTest, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            ConfigureConditions(watcher, variables);
            _currentTimeForTest = currentTimeForTest;
            _timeForTest = true;
        }

        public WatchTimeInterval(XmlElement watcher, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            ConfigureConditions(watcher, variables);
        }

        private void ConfigureConditions(XmlElement watcher, IDictionary<string, string> variables)
        {
            var fromNode = watcher.SelectSingleNode("conditionParams/from") as XmlElement;
            var toNode = watcher.SelectSingleNode("conditionParams/to") as XmlElement;

            TimeSpan from;
            // A missing or unparsable bound marks the watcher invalid and stops configuration; any
            // bound not yet set keeps TimeSpan.Zero.
            if (fromNode == null || !TimeSpan.TryParse(fromNode.InnerTextWithVars(variables), out from))
            {
                IsValid = false;
                return;
            }

            FromTime = from;

            TimeSpan to;
            if (toNode == null || !TimeSpan.TryParse(toNode.InnerTextWithVars(variables), out to))
            {
                IsValid = false;
                return;
            }

            ToTime = to;
        }

        private bool TimeIsInsideInterval()
        {
            var current = CurrentTime;

            // Example: with 08:00 to 17:00 the plain inclusive range applies. With 23:00 to 01:00,
            // 23:30 and 00:30 are inside and 12:00 is outside. Equal bounds match a single
            // instant.
            if (FromTime <= ToTime)
            {
                return current >= FromTime && current <= ToTime;
            }

            // from time is later than to time, so the timeframe goes across midnight ( time from 23h to 1h)
            return current >= FromTime && current <= BeforeMidnight || current >= AtMidnight && current <= ToTime;
        }

        public override ActionType CheckConditionForAction()
        {
            return CheckCondition(TimeIsInsideInterval);
        }

        public override string ToString()
        {
            return string.Format("Watch for time is in the interval from {0} to {1} and perform action '{2}'.", FromTime, ToTime, WatchAction);
        }
    }
}
