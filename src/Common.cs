using System;
using System.Diagnostics;

namespace BtMinersInTray
{
    public delegate void MinerStateChangeHandler(Miner sender, Watchers.MinerStateEventArgs e);

    public delegate void KeepAliveHitHandler(Miner sender, KeepAliveHitEventArgs e);

    public interface IWriter
    {
        bool AutoScrollOutput { get; set; }
        int MaxBufferLength { get; set; }

        void WriteTextAsync(string text, string prefix = "", EntryType type = EntryType.Internal);

        void FlushWriter();
    }

    /// <summary>
    /// Pairs a normalized number for comparison with a display string.
    /// </summary>
    public struct SpeedDescriptor
    {
        /// <summary>
        /// Speed converted into mega hashes per second.
        /// </summary>
        public double SpeedInMegaHashes;

        /// <summary>
        /// Printable with units like H/s, kH/s etc.
        /// </summary>
        public string PrintableSpeed;
    }

    /// <summary>
    /// Names the two output streams read from a miner process.
    /// </summary>
    public enum OutputNames
    {
        StdOut,
        StdErr
    }

    /// <summary>
    /// Forever, No and Seconds are the three forms a delay can take.
    /// </summary>
    internal enum DelaySetting
    {
        Forever,
        No,
        Seconds
    }

    /// <summary>
    /// Selects the log color in Writer: StdErr red, StdOut blue, Watcher dark orchid, Prerequisite
    /// dark slate blue, PrerequisiteError dark red, and any other value, including Internal, green.
    /// </summary>
    public enum EntryType
    {
        Internal,
        StdOut,
        StdErr,
        Watcher,
        Prerequisite,
        PrerequisiteError
    }

    /// <summary>
    /// Supported coin algorithms in Bt Miners in Tray.
    /// </summary>
    public enum AlgoName { Unknown = 0, SHA256 = 1, scrypt = 2 }

    /// <summary>
    /// Defines methods for accessing profitability information.
    /// Used by miners to adapt to profitability of a specific coin in multi-coin miners.
    /// </summary>
    public interface IProfitabilityAccessor : IDisposable
    {
        /// <summary>
        /// Get the profitability ratio for a specific coin.
        /// </summary>
        /// <param name="coin">Name/identifier of the profitability metric.</param>
        double GetProfitabilityRatio(string coin);

        /// <summary>
        /// Get the full name of a specific alt coin.
        /// </summary>
        string GetName(string coin);

        /// <summary>
        /// Get the coin algorithm used by a specific coin.
        /// </summary>
        AlgoName GetAlgo(string coin);

        /// <summary>
        /// Get the mining difficulty of a specific alt coin.
        /// </summary>
        double GetDifficulty(string coin);

        /// <summary>
        /// Get the coin price in BTC for a specific alt coin.
        /// </summary>
        double GetBTCPrice(string coin);

        /// <summary>
        /// Suggested interval between data updates from online source (in minutes).
        /// </summary>
        int RefreshInterval { get; set; }

        /// <summary>
        /// Event which indicates that new data profitability data has been loaded.
        /// </summary>
        event ProfitabilityDataRefreshedHandler ProfitabilityDataRefreshed;
    }

    /// <summary>
    /// Delegate for when new profitability data has been accessed (and may have changed).
    /// </summary>
    /// <param name="sender">Accessor which has accessed data.</param>
    /// <param name="e">Event data (currently null).</param>
    public delegate void ProfitabilityDataRefreshedHandler(IProfitabilityAccessor sender, EventArgs e);

    /// <summary>
    /// Bit flags to indicate which keep-alive conditions should be monitored.
    /// </summary>
    [Flags]
    enum KeepAliveConditions
    {
        /// <summary>
        /// Zero means no keep-alive condition is monitored.
        /// </summary>
        None = 0,
        Process = 1,
        Output = 2,
        HashRate = 4
    }
}
