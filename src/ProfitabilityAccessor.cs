using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace BtMinersInTray
{
    /// <summary>
    /// Reads the coin list (symbol, name, algo, difficulty, BTC price and ratio of each coin) from
    /// the URL of the config's profitability element, once at start and then every
    /// RefreshInterval minutes on the UI thread. A failed read is logged and keeps the last data.
    /// </summary>
    public class ProfitabilityAccessor : IProfitabilityAccessor
    {
        private const string Prefix = "Profitability";
        private const int DownloadTimeout = 10000;

        private readonly IWriter AsyncWriter;
        private readonly string Url;
        private readonly Timer RefreshTimer = new Timer();
        private IDictionary<string, CoinData> Coins = new Dictionary<string, CoinData>();
        private int _refreshInterval;

        private class CoinData
        {
            public string Name;
            public AlgoName Algo;
            public double Difficulty;
            public double BTCPrice;
            public double Ratio;
        }

        public event ProfitabilityDataRefreshedHandler ProfitabilityDataRefreshed;

        public ProfitabilityAccessor(IWriter asyncWriter, XmlElement profitability, IDictionary<string, string> variables)
        {
            AsyncWriter = asyncWriter;
            Url = profitability.GetAttributeWithVars("url", variables);
            int refreshInterval;
            if (!int.TryParse(profitability.GetAttributeWithVars("refreshInterval", variables), out refreshInterval))
                refreshInterval = 1;
            RefreshInterval = refreshInterval;
            RefreshTimer.Tick += (sender, e) => Refresh();
            Refresh();
            RefreshTimer.Start();
        }

        /// <summary>
        /// Minutes between two reads; at least one.
        /// </summary>
        public int RefreshInterval
        {
            get { return _refreshInterval; }
            set
            {
                _refreshInterval = Math.Max(1, value);
                RefreshTimer.Interval = _refreshInterval * 60000;
            }
        }

        internal void Refresh()
        {
            var coins = new Dictionary<string, CoinData>();
            try
            {
                WebRequest request = WebRequest.Create(Url);
                request.Timeout = DownloadTimeout;
                var document = new XmlDocument();
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    document.Load(stream);
                }

                foreach (XmlElement coin in document.SelectNodes("coins/coin"))
                {
                    var data = new CoinData { Name = coin.GetAttribute("name") };
                    if (!Enum.TryParse(coin.GetAttribute("algo"), true, out data.Algo))
                        data.Algo = AlgoName.Unknown;
                    data.Difficulty = Double.Parse(coin.GetAttribute("difficulty"), CultureInfo.InvariantCulture);
                    data.BTCPrice = Double.Parse(coin.GetAttribute("btcPrice"), CultureInfo.InvariantCulture);
                    data.Ratio = Double.Parse(coin.GetAttribute("ratio"), CultureInfo.InvariantCulture);
                    coins[coin.GetAttribute("symbol").ToUpperInvariant()] = data;
                }
            }
            catch (Exception e)
            {
                if (!(e is WebException || e is XmlException || e is FormatException || e is IOException))
                    throw;
                AsyncWriter.WriteTextAsync(String.Format("Reading profitability data from {0} failed: {1}", Url, e.Message), Prefix);
                return;
            }

            Coins = coins;
            AsyncWriter.WriteTextAsync(String.Format("Profitability data of {0} coins read from {1}.", coins.Count, Url), Prefix);
            if (ProfitabilityDataRefreshed != null)
                ProfitabilityDataRefreshed(this, null);
        }

        private CoinData GetCoin(string coin)
        {
            CoinData data;
            return Coins.TryGetValue(coin.ToUpperInvariant(), out data) ? data : new CoinData { Name = "", Algo = AlgoName.Unknown };
        }

        public double GetProfitabilityRatio(string coin)
        {
            return GetCoin(coin).Ratio;
        }

        public string GetName(string coin)
        {
            return GetCoin(coin).Name;
        }

        public AlgoName GetAlgo(string coin)
        {
            return GetCoin(coin).Algo;
        }

        public double GetDifficulty(string coin)
        {
            return GetCoin(coin).Difficulty;
        }

        public double GetBTCPrice(string coin)
        {
            return GetCoin(coin).BTCPrice;
        }

        public void Dispose()
        {
            RefreshTimer.Dispose();
        }
    }
}
