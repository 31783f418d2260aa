using System;
using System.Diagnostics;

namespace BtMinersInTray.Watchers
{
    /// <summary>
    /// What to do with a miner?
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Actions come in pairs: each change has a matching reset that WatcherBase returns while
        /// the condition is not satisfied.
        /// </summary>
        None,
        Start,
        Stop,
        ChangePriority,
        ResetPriority,
        ChangeAffinity,
        ResetAffinity,
        /// <summary>
        /// Restarts with the watcher's Arguments; RestartWithInitialArgs restarts with the starting
        /// arguments.
        /// </summary>
        RestartWithArgs,
        RestartWithInitialArgs
    }

    /// <summary>
    /// Watches a condition and notifies which action has to be taken based on the condition.
    /// </summary>
    public interface IWatcher
    {
        /// <summary>
        /// Is the state of the watcher different from previous execution (satisfied or not satisfied)?
        /// </summary>
        bool StateChanged { get; }

        /// <summary>
        /// Verify if the configuration for the watcher is valid?
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Processes priority assigned to the watcher, if valid.
        /// </summary>
        ProcessPriorityClass Priority { get; }

        /// <summary>
        /// Processes affinity mask assigned to the watcher, if valid.
        /// </summary>
        IntPtr Affinity { get; }

        /// <summary>
        /// Additional argument string used when restarting the miner
        /// </summary>
        string Arguments { get; }

        /// <summary>
        /// Check if the watcher is satisfied.
        /// </summary>
        /// <returns>What to do in case the watcher is satisfied?</returns>
        ActionType CheckConditionForAction();

        /// <summary>
        /// Reset the state of a watcher.
        /// Called by a miner that stopped or restarted and needs a fresh state from this watcher, as if just initialized.
        /// </summary>
        void Reset();
    }
}
