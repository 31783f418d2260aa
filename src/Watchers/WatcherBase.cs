/*
 * Base of all watchers. It reads the action and its parameters from the watcher element and turns
 * each condition result into either that action or its opposite. Subclasses parse their own
 * condition parameters, may set IsValid to false, and call CheckCondition with a function that
 * tests the condition. CheckCondition also records whether the result differs from the previous
 * check; Reset sets that previous result back to unsatisfied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace BtMinersInTray.Watchers
{
    public class WatcherBase : IWatcher
    {
        /// <summary>
        /// Whether the check for this watcher in the previous cycle was satisfied.
        /// To control cycles where conditions are not met, but also other while watchers are satisfied.
        /// </summary>
        private bool PreviousConditionSatisfied { get; set; }

        /// <summary>
        /// True when the latest CheckCondition result differs from the one before it. The first
        /// satisfied check after construction or Reset counts as a change.
        /// </summary>
        public bool StateChanged { get; private set; }
        public bool IsValid { get; protected set; }
        public ProcessPriorityClass Priority { get; protected set; }
        public IntPtr Affinity { get; private set; }
        public string Arguments { get; private set; }

        /// <summary>
        /// The action taken while the condition holds; CheckCondition maps it to its opposite
        /// otherwise.
        /// </summary>
        internal ActionType WatchAction { get; set; }

        public WatcherBase(XmlElement watcher, IDictionary<string, string> variables)
        {
            // Stays valid until a check here or in a subclass constructor fails; invalid watchers
            // are still constructed.
            IsValid = true;

            string action = watcher.GetAttributeWithVars("action", variables, toLower: true);
            // Idle is the default priority for every action and is replaced only by a parsed
            // changepriority value.
            Priority = ProcessPriorityClass.Idle;

            // The action attribute is compared in lowercase after variable substitution, so 'Stop'
            // and 'STOP' both match.
            if (action == "start")
            {
                WatchAction = ActionType.Start;
            }
            else if (action == "stop")
            {
                WatchAction = ActionType.Stop;
            }
            else if (action == "changepriority")
            {
                var priorityNode = watcher.SelectSingleNode("actionParams/priority") as XmlElement;

                if (priorityNode == null || string.IsNullOrEmpty(priorityNode.InnerTextWithVars(variables)))
                {
                    IsValid = false;
                }
                else
                {
                    WatchAction = ActionType.ChangePriority;

                    ProcessPriorityClass priority;
                    // Enum names are parsed ignoring case; for example, 'belownormal' gives
                    // BelowNormal.
                    if (Enum.TryParse(priorityNode.InnerTextWithVars(variables), true, out priority))
                    {
                        Priority = priority;
                    }
                    else
                    {
                        IsValid = false;
                    }
                }
            }
            else if (action == "changeaffinity")
            {
                var affinityNode = watcher.SelectSingleNode("actionParams/affinity") as XmlElement;
                if (affinityNode == null || string.IsNullOrEmpty(affinityNode.InnerTextWithVars(variables)))
                {
                    IsValid = false;
                }
                else
                {
                    WatchAction = ActionType.ChangeAffinity;
                    Affinity = Miner.GetAffinityMask(affinityNode.InnerTextWithVars(variables));
                    // A zero mask from the configured text is treated as unusable.
                    if (Affinity == IntPtr.Zero)
                    {
                        IsValid = false;
                    }
                }
            }
            else if (action == "restartwitharguments")
            {
                var argumentsNode = watcher.SelectSingleNode("actionParams/arguments") as XmlElement;

                // Only a missing element makes the watcher invalid; an empty arguments text is
                // accepted.
                if (argumentsNode == null)
                {
                    IsValid = false;
                }
                else
                {
                    Arguments = argumentsNode.InnerTextWithVars(variables);
                    WatchAction = ActionType.RestartWithArgs;
                }
            }
            else
            {
                // An unknown or absent action gives None and an invalid watcher.
                WatchAction = ActionType.None;
                IsValid = false;
            }
        }

        public virtual ActionType CheckConditionForAction()
        {
            // Subclasses override this; the base has no condition of its own.
            return ActionType.None;
        }

        protected ActionType CheckCondition(Func<bool> conditionFunction)
        {
            bool result = conditionFunction();
            // StateChanged must be computed before PreviousConditionSatisfied is overwritten,
            // otherwise it would always compare the result with itself.
            StateChanged = result != PreviousConditionSatisfied;
            PreviousConditionSatisfied = result;

            if (result)
            {
                return WatchAction;
            }

            // When the condition does not hold, the opposite action is returned. A Stop watcher
            // returns Start, ChangePriority returns ResetPriority, and RestartWithArgs returns
            // RestartWithInitialArgs, so leaving the condition undoes what entering it did.
            switch (WatchAction)
            {
                case ActionType.Start:
                    return ActionType.Stop;
                case ActionType.Stop:
                    return ActionType.Start;
                case ActionType.ChangePriority:
                    return ActionType.ResetPriority;
                case ActionType.ChangeAffinity:
                    return ActionType.ResetAffinity;
                case ActionType.RestartWithArgs:
                    return ActionType.RestartWithInitialArgs;
                default:
                    return ActionType.None;
            }
        }

        /// <summary>
        /// Reset the state of a watcher.
        /// Called by a miner that stopped or restarted and needs a fresh state from this watcher, as if just initialized.
        /// </summary>
        public void Reset()
        {
            // StateChanged keeps its last value; the next check compares against unsatisfied.
            PreviousConditionSatisfied = false;
        }
    }
}
