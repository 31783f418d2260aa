/*
 * Watcher that is satisfied while the machine runs without mains power. It needs no parameters
 * beyond the action.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatchBatteryPower : WatcherBase
    {
        public WatchBatteryPower(XmlElement watcher, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            // no particular configuration needed
        }

        public override ActionType CheckConditionForAction()
        {
            return CheckCondition(CheckBatteryPowerState);
        }

        internal bool CheckBatteryPowerState()
        {
            var status = SystemInformation.PowerStatus.PowerLineStatus;
            // Only Offline counts; Online and Unknown both leave the condition unsatisfied.
            return status == PowerLineStatus.Offline;
        }

        public override string ToString()
        {
            return string.Format("Watch for battery power state and perform action '{0}'.", WatchAction);
        }
    }
}
