using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace BtMinersInTray.Tests
{
    /// <summary>
    /// Collects what is written to the log, and helpers shared by the tests.
    /// </summary>
    internal class TestWriter : IWriter
    {
        /// <summary>
        /// Each entry holds text, prefix and type, and every access locks the list so entries added
        /// from other threads are seen consistently.
        /// </summary>
        public readonly List<Tuple<string, string, EntryType>> Lines = new List<Tuple<string, string, EntryType>>();

        public bool AutoScrollOutput { get; set; }
        public int MaxBufferLength { get; set; }

        public void WriteTextAsync(string text, string prefix = "", EntryType type = EntryType.Internal)
        {
            lock (Lines)
                Lines.Add(Tuple.Create(text, prefix, type));
        }

        public void FlushWriter()
        {
        }

        /// <summary>
        /// Matches a substring of the text and requires the same type, which is Internal by
        /// default.
        /// </summary>
        public bool Has(string text, EntryType type = EntryType.Internal)
        {
            lock (Lines)
                return Lines.Any(line => line.Item1.Contains(text) && line.Item3 == type);
        }

        public static string MinerScript
        {
            // Depends on the stubs folder sitting four levels above the test output directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/miner.sh"); }
        }

        public static XmlElement Element(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>
        /// A miner element for the stand-in miner with the given arguments and inner elements.
        /// </summary>
        public static XmlElement MinerElement(string id, string arguments, string inner = "")
        {
            // Values go in as raw XML, so they must not contain markup characters such as < or &.
            return Element(String.Format("<miner id='{0}'><path>{1}</path><arguments>{2}</arguments>{3}</miner>", id, MinerScript, arguments, inner));
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000, Action step = null)
        {
            // Polls every 100 ms and runs step before each check. The final check after the loop
            // catches a condition met during the last sleep.
            for (int waited = 0; waited < milliseconds; waited += 100)
            {
                if (step != null)
                    step();
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
