/*
 * Watcher that is satisfied while any process whose name is listed in the configuration is
 * running. WatcherBase turns that result into the configured action or its opposite.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatchApplication : WatcherBase
    {
        public WatchApplication(XmlElement watcher, IDictionary<string, string> variables)
            : base(watcher, variables)
        {
            var conditionParams = watcher.SelectNodes(@"conditionParams/*");

            if (conditionParams != null)
                foreach (XmlElement node in conditionParams)
                {
                    // Only child elements named process, in any case, with non-empty text after
                    // variable substitution count. Names are lowercased so that matching ignores
                    // case.
                    if (node.Name.ToLowerInvariant() == "process" && !string.IsNullOrEmpty(node.InnerTextWithVars(variables)) && !WatchedApplications.Contains(node.InnerTextWithVars(variables).ToLowerInvariant()))
                    {
                        WatchedApplications.Add(node.InnerTextWithVars(variables).ToLowerInvariant());
                    }
                }

            // Without a single name the watcher could never be satisfied, so it is marked invalid.
            if (WatchedApplications.Count == 0)
            {
                IsValid = false;
            }
        }

        internal readonly HashSet<string> WatchedApplications = new HashSet<string>();

        public override ActionType CheckConditionForAction()
        {
            return CheckCondition(() =>
                                      {
                                          var allProcesses = Process.GetProcesses();

                                          // ProcessName carries no file extension, so a configured
                                          // name 'notepad' matches while 'notepad.exe' does not.
                                          // The process list is read afresh on each check.
                                          return allProcesses.Any(p => WatchedApplications.Contains(p.ProcessName.ToLowerInvariant()));
                                      });
        }

        public override string ToString()
        {
            return string.Format("Watch for application(s) [{0}] and perform action '{1}'", string.Join(", ", WatchedApplications), WatchAction);
        }
    }
}
