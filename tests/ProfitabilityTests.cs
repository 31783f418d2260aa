using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace BtMinersInTray.Tests
{
    public class ProfitabilityTests
    {
        /// <summary>
        /// Serves the coin list that the test sets, on a port of this machine.
        /// </summary>
        private class CoinServer : IDisposable
        {
            private readonly HttpListener Listener = new HttpListener();
            public volatile string Coins;
            public readonly string Url;

            public CoinServer(int port)
            {
                Url = String.Format("http://127.0.0.1:{0}/coins/", port);
                Listener.Prefixes.Add(Url);
                Listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = Listener.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes("<coins>" + Coins + "</coins>");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was stopped
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                Listener.Close();
            }
        }

        private static string Coin(string symbol, double ratio)
        {
            return String.Format("<coin symbol='{0}' name='{0}coin' algo='scrypt' difficulty='1000' btcPrice='0.001' ratio='{1}' />", symbol, ratio.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void GroupSwitchesToTheBestMinerOnRefresh()
        {
            var writer = new TestWriter();
            var variables = new Dictionary<string, string>();
            using (var server = new CoinServer(18421))
            {
                server.Coins = Coin("LTC", 1.0) + Coin("DOGE", 1.04);
                var accessor = new ProfitabilityAccessor(writer, TestWriter.Element("<profitability url='" + server.Url + "' refreshInterval='5' />"), variables);
                var miners = new Dictionary<string, Miner>
                {
                    { "doge", new Miner(writer, TestWriter.Element("<miner id='doge' coin='DOGE'><path>" + TestWriter.MinerScript + "</path></miner>"), accessor, variables) },
                    { "ltc", new Miner(writer, TestWriter.Element("<miner id='ltc' coin='ltc'><path>" + TestWriter.MinerScript + "</path></miner>"), accessor, variables) }
                };
                var group = new ProfitabilityGroup(writer, 1, TestWriter.Element("<profitabilityGroup><miner ref='doge' /><miner ref='ltc' bias='0.05' /></profitabilityGroup>"), miners, accessor, variables);

                group.StartOneInGroup();
                Assert.True(miners["ltc"].IsRunning);

                server.Coins = Coin("LTC", 1.0) + Coin("DOGE", 2.0);
                accessor.Refresh();
                Assert.True(miners["doge"].IsRunning);
                Assert.False(miners["ltc"].IsRunning);
                Assert.True(writer.Has("Profitability in group 1 has changed. Switching to miner 'doge'."));

                // A member suspended by a watcher is switched away from too, and stays stopped.
                miners["doge"].Stop(true, false);
                server.Coins = Coin("LTC", 3.0) + Coin("DOGE", 2.0);
                accessor.Refresh();
                Assert.True(miners["ltc"].IsRunning);
                Assert.False(miners["doge"].SuspendedByWatcher);
                group.StopGroup();
                Assert.False(group.IsActive);
            }
        }

        [Fact]
        public void FailedReadKeepsLastDataAndUnknownCoinReadsZero()
        {
            var writer = new TestWriter();
            ProfitabilityAccessor accessor;
            using (var server = new CoinServer(18422))
            {
                server.Coins = Coin("LTC", 1.5);
                accessor = new ProfitabilityAccessor(writer, TestWriter.Element("<profitability url='" + server.Url + "' />"), new Dictionary<string, string>());
            }

            accessor.Refresh();
            Assert.True(writer.Has("Reading profitability data from http://127.0.0.1:18422/coins/ failed"));
            Assert.Equal(1.5, accessor.GetProfitabilityRatio("LTC"));
            Assert.Equal("LTCcoin", accessor.GetName("ltc"));
            Assert.Equal(AlgoName.scrypt, accessor.GetAlgo("LTC"));
            Assert.Equal(0, accessor.GetProfitabilityRatio("XYZ"));
            Assert.Equal("", accessor.GetName("XYZ"));
            Assert.Equal(AlgoName.Unknown, accessor.GetAlgo("XYZ"));
        }
    }
}
