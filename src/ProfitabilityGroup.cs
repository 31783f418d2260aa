using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace BtMinersInTray
{
    /// <summary>
    /// Holds two or more miners, of which only one is meant to run. On each profitability refresh,
    /// while any member is running or suspended by a watcher, the member with the highest ratio
    /// plus bias is started and the one running or suspended is stopped.
    /// </summary>
    public class ProfitabilityGroup : IDisposable
    {
        private const string Prefix = "ProfitabilityGroup";
        public int Id { get; private set; }
        public bool IsValid { get; private set; }
        public int Size { get { return ReferencedMiners.Count; } }
        public bool AutoStart { get; private set; }

        private readonly IDictionary<Miner, MinerValues> ReferencedMiners = new Dictionary<Miner, MinerValues>();
        private readonly IWriter AsyncWriter;
        private readonly IProfitabilityAccessor ProfitAccessor;

        private struct MinerValues
        {
            public double Bias;
        }

        public ProfitabilityGroup(IWriter asyncWriter, int id, XmlElement group, IDictionary<string, Miner> miners, IProfitabilityAccessor profitabilityAccessor, IDictionary<string, string> variables)
        {
            IsValid = true;
            AsyncWriter = asyncWriter;
            Id = id;
            AutoStart = false;

            if (group.HasAttribute("autoStart"))
                AutoStart = group.GetAttributeWithVars("autoStart", variables, true) == "true";

            XmlNodeList minerNodes = group.SelectNodes("miner");
            if (minerNodes == null)
            {
                IsValid = false;
                return;
            }

            // Skipped: nodes without ref, unknown names, and miners already claimed by another
            // group. A miner listed twice here counts once and keeps its first bias.
            foreach (XmlElement minerNode in minerNodes)
            {
                if (!minerNode.HasAttribute("ref")) continue;
                string minerName = minerNode.GetAttributeWithVars("ref", variables, false);
                if (!miners.ContainsKey(minerName))
                {
                    AsyncWriter.WriteTextAsync("Referenced miner '" + minerName + "' does not exist.", Prefix, EntryType.Internal);
                    continue;
                }
                Miner miner = miners[minerName];
                if (miner.ProfitabilityGroupRef != null)
                {
                    AsyncWriter.WriteTextAsync("Miner '" + minerName + "' is referenced from multiple profitability groups.", Prefix, EntryType.Internal);
                    continue;
                }
                double bias = 0;

                // A missing or unparsable bias counts as 0. Parsing uses the invariant culture, so
                // "0.05" works and "0,05" does not.
                if (minerNode.HasAttribute("bias"))
                    if (!Double.TryParse(minerNode.GetAttributeWithVars("bias", variables, false), NumberStyles.Float, CultureInfo.InvariantCulture, out bias))
                        bias = 0;

                if (!ReferencedMiners.ContainsKey(miner)) ReferencedMiners.Add(miner, new MinerValues { Bias = bias });
            }

            // An invalid group claims no miners and never subscribes, so Dispose has nothing to
            // undo.
            if (ReferencedMiners.Count < 2)
            {
                AsyncWriter.WriteTextAsync("Profitability group must contain at least two valid miner references.", Prefix, EntryType.Internal);
                IsValid = false;
                return;
            }

            // Miners are claimed only after validation, so a rejected group does not keep them
            // from joining another.
            foreach (Miner miner in ReferencedMiners.Keys)
                miner.ProfitabilityGroupRef = this;

            ProfitAccessor = profitabilityAccessor;
            profitabilityAccessor.ProfitabilityDataRefreshed += OnProfitabilityDataRefreshed;
        }

        void OnProfitabilityDataRefreshed(IProfitabilityAccessor sender, EventArgs e)
        {
            if (IsActive)
                StartOneInGroup();
        }

        public double GetMinerBias(Miner miner)
        {
            if (ReferencedMiners.ContainsKey(miner))
                return ReferencedMiners[miner].Bias;
            return 0.0;
        }

        public void StartOneInGroup()
        {
            // A member suspended by a watcher counts as running, so that it is not left to resume
            // beside the one started here. SingleOrDefault throws if more than one member matches,
            // so the group relies on at most one at a time.
            Miner runningMiner = ReferencedMiners.Keys.SingleOrDefault(miner => miner.IsRunning || miner.SuspendedByWatcher);
            Miner bestMiner = runningMiner ?? ReferencedMiners.Keys.First();

            foreach (Miner miner in ReferencedMiners.Keys)
            {
                // The comparison is strict, so on a tie the running miner (or the first key) is
                // kept. Example: running 1.00 + 0.05 against another 1.05 + 0 means no switch.
                if (bestMiner.ProfitabilityRatio + bestMiner.ProfitabilityBias < miner.ProfitabilityRatio + miner.ProfitabilityBias)
                    bestMiner = miner;
            }

            if (runningMiner != null)
            {
                if (bestMiner == runningMiner)
                {
                    String message = String.Format("Profitability in group {0} has not changed. Continuing to run miner '{1}'.", Id, runningMiner.Id);
                    AsyncWriter.WriteTextAsync(message, Prefix, EntryType.Internal);
                    return;
                }
                String msg = String.Format("Profitability in group {0} has changed. Switching to miner '{1}'.", Id, bestMiner.Id);
                AsyncWriter.WriteTextAsync(msg, Prefix, EntryType.Internal);
                // Stopping before starting keeps two members from running together; a suspended
                // member is only released from its suspension.
                runningMiner.Stop(false, false);
            }

            bestMiner.Start();
        }

        public bool IsActive
        {
            get { return ReferencedMiners.Keys.Any(miner => miner.IsRunning || miner.SuspendedByWatcher); }
        }

        public void StopGroup()
        {
            // Counts watcher-suspended miners too, so a suspended member is also stopped. Throws
            // if more than one member matches.
            Miner runningMiner = ReferencedMiners.Keys.SingleOrDefault(miner => miner.IsRunning || miner.SuspendedByWatcher);
            if (runningMiner != null)
                runningMiner.Stop(false, true);
        }

        public void Dispose()
        {
            if (ProfitAccessor != null)
                ProfitAccessor.ProfitabilityDataRefreshed -= OnProfitabilityDataRefreshed;
        }
    }
}
