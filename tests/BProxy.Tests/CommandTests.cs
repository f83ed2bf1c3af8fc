using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BProxy.Tests
{
    // Starts the stand-in servers in process, and a Client listening on 127.0.0.1:8002 with its settings
    // pointing at them, as Program joins it
    public class BProxyFixture : IDisposable
    {
        /// <summary>
        /// One HttpClient for the whole class, reached by each test through the fixture.
        /// </summary>
        public readonly HttpClient Http = new HttpClient();
        private readonly Client _client;

        public BProxyFixture()
        {
            CTraderServer.Program.Start();
            // Set before the Client is built, so they are in place whether its constructor or
            // StartWebServer reads them.
            Environment.SetEnvironmentVariable("BPROXY_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("BPROXY_TOKEN_URL", "http://127.0.0.1:8888/tokencommand/");
            _client = new Client();
            _client.StartWebServer();
        }

        public void Dispose()
        {
            _client.StopWebServer();
        }
    }

    // Each test that needs a connection sends start itself, as xunit does not order them
    public class CommandTests : IClassFixture<BProxyFixture>
    {
        // The stand-in's symbol table, in the order of Client's Tokens: id,name,digits,bid,swapLong,swapShort
        private static readonly string[][] Symbols = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "symbols.csv"))
            .Skip(1).Select(line => line.Split(',')).ToArray();

        private readonly HttpClient _http;

        public CommandTests(BProxyFixture bproxy)
        {
            _http = bproxy.Http;
        }

        // GETs a URL with headers "name:value", as curl -H does
        private HttpResponseMessage Get(string url, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in headers)
            {
                // Splits on ':' and keeps only the first two pieces, so "posid:999999" gives name
                // "posid" and value "999999"; a value that itself held a ':' would be cut short.
                request.Headers.Add(header.Split(':')[0], header.Split(':')[1]);
            }
            return _http.Send(request);
        }

        private string Send(string command, params string[] headers)
        {
            // The status code is not checked, so an error answer is still read as text, such as
            // "Error: Not connected".
            var answer = Get("http://127.0.0.1:8002/command/" + command, headers).Content.ReadAsStream();
            return new StreamReader(answer).ReadToEnd();
        }

        // The numbers of an answer "Prefix: a;b;...;"
        private static string[] Numbers(string answer, string prefix)
        {
            Assert.StartsWith(prefix, answer);
            // TrimEnd drops the last ';' so that no empty entry is left at the end: "Prices:
            // 1.1;1.2;" gives ["1.1", "1.2"].
            return answer.Substring(prefix.Length).TrimEnd(';').Split(';');
        }

        [Fact]
        public void StartConnectsAndStatusSaysSo()
        {
            Assert.Equal("Connected", Send("start"));
            Assert.Equal("Connected", Send("status"));
        }

        [Fact]
        public void SymbolsListsTheServersIdsInTokenOrder()
        {
            Send("start");
            Assert.Equal(Symbols.Select(symbol => symbol[0]), Numbers(Send("symbols"), "SymbolIDs: "));
        }

        [Fact]
        public void PricesGivesBidBelowAskWithEachSymbolsDecimalsAndMoves()
        {
            Send("start");
            Thread.Sleep(1200); // The first prices arrive just after the subscription
            var prices = Numbers(Send("prices"), "Prices: ");
            // Two prices, bid then ask, for each of the 62 symbols in symbols.csv.
            Assert.Equal(124, prices.Length);
            for (int i = 0; i < 62; i++)
            {
                // Counts the characters after the point and compares them with the digits column:
                // "1.23450" has 5. A price printed without a point would throw here.
                Assert.Equal(Symbols[i][2], prices[2 * i].Split('.')[1].Length.ToString());
                Assert.Equal(Symbols[i][2], prices[2 * i + 1].Split('.')[1].Length.ToString());
                // The bid sits at even indexes and the ask at odd ones; the symbol's name is shown
                // if the check fails.
                Assert.True(double.Parse(prices[2 * i]) < double.Parse(prices[2 * i + 1]), Symbols[i][1]);
            }
            Thread.Sleep(1200); // A tick
            // Compares the whole list, so the test passes if any single price has changed.
            Assert.NotEqual(prices, Numbers(Send("prices"), "Prices: "));
        }

        [Fact]
        public void SwapsGivesEachSymbolsRatesScaledByTen()
        {
            Send("start");
            // Long rate, then short rate, for each symbol, multiplied by 10 and printed with up to
            // five decimals and no trailing zeros: -1.25 gives "-12.5".
            var expected = Symbols.SelectMany(symbol => new[] { symbol[4], symbol[5] })
                .Select(rate => (double.Parse(rate) * 10).ToString("0.#####"));
            Assert.Equal(expected, Numbers(Send("swaps"), "SwapRates: "));
        }

        [Fact]
        public void BuyBelowTheMarketIsReconciledThenCancelled()
        {
            Send("start");
            var accepted = Send("buy", "token:0", "volume:1", "price:0.5");
            // Groups[1].Value is "" when the answer does not match, which the next line rejects.
            var orderId = Regex.Match(accepted, @"^Order accepted ID: (\d+)$").Groups[1].Value;
            Assert.NotEqual("", orderId);
            Assert.Matches("^Server Reply: .*\"orderId\": \"" + orderId + "\"", Send("reconcile"));
            // No header names the order, so cancel is expected to act on the order just placed.
            Assert.Equal("Order cancelled", Send("cancel"));
            Assert.DoesNotContain("\"orderId\": \"" + orderId + "\"", Send("reconcile"));
        }

        [Fact]
        public void SellAtTheBidFillsAndCloseBooksTheCash()
        {
            Send("start");
            // Either answer is allowed, as the fill can come before or after the reply.
            Assert.Matches(@"^Order (accepted ID: \d+|filled)$", Send("sell", "token:0", "volume:1", "price:0.5"));
            Thread.Sleep(1200); // The fill may follow the answer, on the next tick at most
            Assert.Equal("Order filled", Send("orderstatus"));
            var positionId = Regex.Match(Send("reconcile"), "\"positionId\": \"(\\d+)\"").Groups[1].Value;
            Assert.NotEqual("", positionId);
            var cash = Send("cash");
            Assert.Matches("^Server Reply: { \"trader\": { \"balance\": \"\\d+\" } }$", cash);

            Assert.Equal("Order filled", Send("close", "posid:" + positionId, "volume:1"));
            Assert.DoesNotContain("\"positionId\": \"" + positionId + "\"", Send("reconcile"));
            // Compares the whole answers, so any change in the balance passes.
            Assert.NotEqual(cash, Send("cash"));
        }

        [Fact]
        public void StopDisconnectsAndCommandsThenNeedStart()
        {
            Send("start");
            Assert.Equal("Disconnected", Send("stop"));
            Assert.Equal("Not connected", Send("status"));
            Assert.Equal("Error: Not connected", Send("prices"));
            // A second stop is refused as well, since there is no connection left to close.
            Assert.Equal("Error: Not connected", Send("stop"));
        }

        [Fact]
        public void OrdersNeedEveryHeaderAndAKnownToken()
        {
            Send("start");
            Assert.Equal("Error: Missing parameter 'volume'", Send("buy", "token:0", "price:1"));
            // Valid indexes run from 0 to 61 for the 62 symbols.
            Assert.Equal("Error: Invalid token index: 62", Send("sell", "token:62", "volume:1", "price:1"));
        }

        [Fact]
        public void UnknownCommandIsAnErrorAndOtherPathsAreNotFound()
        {
            // No start is sent first, as an unknown command is rejected before any connection is
            // needed.
            Assert.Equal("Error: Not valid command: foo", Send("foo"));
            // Only paths under /command/ are served.
            Assert.Equal(HttpStatusCode.NotFound, Get("http://127.0.0.1:8002/other").StatusCode);
        }

        [Fact]
        public void CloseOfAnUnknownPositionIsAnError()
        {
            Send("start");
            var answer = Send("close", "posid:999999", "volume:1");
            Assert.StartsWith("Error: ", answer);
            Assert.Contains("POSITION_NOT_FOUND", answer);
        }

        [Fact]
        public void ReplacedTokenIsRefusedThenRefreshed()
        {
            Send("start");
            // Replaces account 2's token on the token server. The test expects the Client, whose
            // AccountNumber is left unset here, to be using account 2, so the token it holds stops
            // matching and AccountOf gives 0 for it.
            Get("http://127.0.0.1:8888/tokencommand/N2").EnsureSuccessStatusCode();
            Assert.Equal("Error: Invalid access token", Send("cash"));
            // A new start fetches the current token, so the connection succeeds again.
            Assert.Equal("Connected", Send("start"));
        }
    }
}
