/*
 * Watcher that is satisfied when keyboard or mouse input was seen within a configured number of
 * seconds. It reads the system's last-input tick and compares it with the current tick count.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatchHumanActivity : WatcherBase
    {
        /// <summary>
        /// Timeout in milliseconds
        /// </summary>
        private uint TimeOut { get; set; }

        public WatchHumanActivity(XmlElement watcher, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            var timeoutNode = watcher.SelectSingleNode("conditionParams/timeout") as XmlElement;
            if (timeoutNode == null)
            {
                IsValid = false;
                return;
            }

            uint timeout;
            // The timeout is given in whole seconds and stored in milliseconds.
            if (!uint.TryParse(timeoutNode.InnerTextWithVars(variables), out timeout)) { IsValid = false; return; }

            // the timeout in milliseconds has to fit into the 32 bit tick count
            if (timeout == 0 || timeout > 4294966) { IsValid = false; return; }

            // 4294966 seconds times 1000 is 4,294,966,000 milliseconds, which still fits in a
            // uint, so this multiplication cannot overflow.
            TimeOut = timeout * 1000;
        }

        private bool CheckActivityDetectedFromSystem()
        {
            var lastInputInfo = new NativeMethods.LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(lastInputInfo);
            lastInputInfo.dwTime = 0;

            bool result = false;

            // If GetLastInputInfo fails, no activity is reported.
            if (NativeMethods.GetLastInputInfo(ref lastInputInfo))
            {
                result = CheckActivityDetectedFromValues(lastInputInfo.dwTime, (uint)Environment.TickCount);
            }

            return result;
        }

        internal bool CheckActivityDetectedFromValues(uint lastInputTick, uint currentTick)
        {
            // Unsigned subtraction stays correct when the tick counter wraps. For example, a last
            // input at 4294967000 with now at 500 gives 796 ms, which is below a 60000 ms timeout,
            // so activity is detected.
            return currentTick - lastInputTick < TimeOut;
        }

        public override ActionType CheckConditionForAction()
        {
            return CheckCondition(CheckActivityDetectedFromSystem);
        }

        public override string ToString()
        {
            return string.Format("Watch for human activity and perform action '{0}' with timeout of {1} seconds.", WatchAction, TimeOut / 1000);
        }
    }
}
