/*
 * Picks the watcher class from the condition attribute, which is compared in lowercase after
 * variable substitution.
 */
using System.Collections.Generic;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public static class WatcherFactory
    {
        public static IWatcher Create(XmlElement watcher, IDictionary<string, string> vars)
        {
            string cond = watcher.GetAttributeWithVars("condition", vars, toLower: true);
            if (cond == "humanactivity")
            {
                return new WatchHumanActivity(watcher, vars);
            }

            if (cond == "runningapplication")
            {
                return new WatchApplication(watcher, vars);
            }

            if (cond == "batterypower")
            {
                return new WatchBatteryPower(watcher, vars);
            }

            if (cond == "timeinterval")
            {
                return new WatchTimeInterval(watcher, vars);
            }

            if (cond == "daysofweek")
            {
                return new WatchDaysOfWeek(watcher, vars);
            }

            // An unrecognised or missing condition gives null instead of a watcher, so the result
            // must be checked before use.
            return null;
        }
    }
}
