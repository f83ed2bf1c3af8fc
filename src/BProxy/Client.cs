/*
 * Runs a small HTTP command server that relays plain-text GET requests to a trading account over
 * the OpenAPI.Net client and answers with text. MainLoop accepts one request at a time and hands
 * each to ProcessCommand, which calls Connect, Disconnect or an order, cash, reconcile or swap
 * helper. Each helper clears a status flag, sends a protobuf request and polls that flag until an
 * event handler sets it or a roughly five-second wait runs out. The handlers run on the client's
 * message stream and share state with the request thread: the status flags, the Reply and Error
 * strings, the latest order status and the per-symbol Spot entries. Connect has to succeed before
 * any command that needs a live spot subscription, and it fetches an access token over HTTP before
 * it authorizes the account.
 */
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OpenAPI.Net;
using OpenAPI.Net.Auth;
using OpenAPI.Net.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BProxy.Models;
using System.Globalization;

namespace BProxy
{

    /// <summary>
    /// Owns the HTTP listener, the Open API connection and all state shared between request
    /// handling and server events; Dispose releases the subscriptions and the client.
    /// </summary>
    internal class Client : IDisposable
    {

        /// <summary>
        /// Chooses the access-token URL suffix in GetAccessToken: 1 selects the "T1"/"N1" suffixes
        /// and 2 selects "T2"/"N2". Any other value leaves the URL as an empty string.
        /// </summary>
        public long AccountNumber = 2;

        // Symbols supported by cTrader.
        // All minimum prices are to avoid invalid prices, which are too small or too large.
        // The order must match the FBS order.
        private readonly string[] Tokens = new string[]
        { "EURUSD.P","GBPUSD.P","EURJPY.P","USDJPY.P","AUDUSD.P","USDCHF.P","GBPJPY.P","USDCAD.P","EURGBP.P","EURCHF.P","AUDJPY.P",
  "NZDUSD.P","CHFJPY.P","EURAUD.P","CADJPY.P","GBPAUD.P","EURCAD.P","AUDCAD.P","GBPCAD.P",
  "AUDNZD.P","NZDJPY.P","USDNOK.P","AUDCHF.P","USDMXN.P","GBPNZD.P","EURNZD.P","CADCHF.P","USDSGD.P",
  "USDSEK.P","NZDCAD.P","EURSEK.P","GBPSGD.P","EURHUF.P","USDPLN.P","USDDKK.P","GBPNOK.P","NZDCHF.P",
  "GBPCHF.P","SGDJPY.P","USDZAR.P","EURMXN.P","EURPLN.P","GBPZAR.P","NZDSGD.P","USDHUF.P","USDCZK.P",
  "USDCNH.P","GBPSEK.P","AUDSEK.P","AUDSGD.P","CHFNOK.P","CHFPLN.P","CHFSGD.P","EURSGD.P","GBPDKK.P",
  "NOKJPY.P","NOKSEK.P","USDTHB.P","ZARJPY.P","AUDNOK.P","CHFDKK.P","MXNJPY.P" };

        /// <summary>
        /// Read by index in parallel with Tokens and copied into each Spot's Decimals, which
        /// selects the fixed-point format in the "prices" reply.
        /// </summary>
        private readonly int[] DecimalPlaces = new int[] // Constant number whenever the Forex Market is open!
        {5, 5,3, 3, 5, 5,3, 5, 5, 5,3, 5,3, 5,3, 5, 5, 5, 5, 5,3, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5,3, 5, 5, 5, 5, 5,3, 5, 5, 5, 5, 5,3, 5, 5,
             5, 5, 5, 5, 5, 5, 5, 5,3, 5,3, 3, 5, 5,3};
        /// <summary>
        /// Read by index in parallel with Tokens and copied into each Spot's MinPrice. OnSpotEvent
        /// drops any scaled bid or ask that is not above this floor.
        /// </summary>
        private readonly double[] MinimumValidPrices = new double[]
        { 0.11, 0.13, 16.3, 15, 0.07, 0.09, 18.70, 0.14, 0.09, 0.10, 9.80, 0.06, 16.90, 0.17, 10.90, 0.19, 0.15, 0.09, 0.17,
  0.11, 9, 1.08, 0.06, 1.72, 0.21, 0.18, 0.06, 0.13, 1.05, 0.08, 1.14, 0.17, 37.90, 0.40, 0.68, 1.35, 0.05, 0.11,
  11.10, 1.88, 1.87, 0.44, 2.36, 0.08, 34.80, 2.24, 0.72, 1.32, 0.69, 0.09, 1.22, 0.45, 0.15, 0.15, 0.86, 1.39, 0.10,
  3.55, 0.79, 0.71, 0.77, 0.87};
        /// <summary>
        /// Bounds every loop over SpotReference and sizes both SpotReference and the spots
        /// dictionary; it is also the upper limit for the "token" header of buy and sell.
        /// </summary>
        private readonly int NumberTokens = 62;  // Number of tokens traded - must match size of arrays above
        /// <summary>
        /// Together with MaximumCheckDrift, bounds a new quote to between 90% and 110% of the
        /// stored one. For example, with a stored bid of 1.10000 only new bids from 0.99 to 1.21
        /// are taken.
        /// </summary>
        private readonly double MinimumCheckDrift = 0.9; // Drift of prices to be accepted for safety
        private readonly double MaximumCheckDrift = 1.1;

        /// <summary>
        /// Sent together with _clientSecret in the ProtoOAApplicationAuthReq that Connect issues
        /// first.
        /// </summary>
        private string _clientId = @"YOUR_CLIENT_ID";
        private string _clientSecret = @"YOUR_CLIENT_SECRET";
        /// <summary>
        /// Sent as CtidTraderAccountId in every account-level request: account auth, symbols,
        /// spots, trader, reconcile and orders.
        /// </summary>
        private readonly long _accountID = 0; // must replace with your cTrader account
        /// <summary>
        /// Parsed case-insensitively into the OpenAPI.Net Mode enum, and ApiInfo.GetHost turns that
        /// into the server host; a value that is not a Mode name makes Enum.Parse throw in Connect.
        /// </summary>
        private readonly string AccountType = "Demo"; // must be live or demo
        /// <summary>
        /// Base URL of the token service, taken from the BPROXY_TOKEN_URL environment variable when
        /// it is set. GetAccessToken appends a two-character suffix to it.
        /// </summary>
        private readonly string TokenURL = Environment.GetEnvironmentVariable("BPROXY_TOKEN_URL") ?? "http://203.0.113.10:8888/tokencommand/";

        /// <summary>
        /// Filled by GetAccessToken with the text after the "accesstoken:" prefix and sent in
        /// ProtoOAAccountAuthReq.
        /// </summary>
        private string _token; // will use above if no existing valid token
        /// <summary>
        /// Holds the token from before a refresh, so RefreshAccessToken can tell whether the first
        /// request returned the same token.
        /// </summary>
        private string OldToken;

        /// <summary>
        /// Port for the listener prefix below.
        /// </summary>
        private const int Port = 8002;

        /// <summary>
        /// Public flag for code outside this class; nothing here reads or writes it.
        /// </summary>
        public bool isShutdown;
        /// <summary>
        /// Each of these flags is set to true by one event handler and cleared by the method that
        /// waits for it, just before that method sends its request. They are the only signal
        /// between the handler threads and the polling loops.
        /// </summary>
        private bool isAppAuthorized;
        private bool isAccountAuthorized;
        private bool isSymbolsReceived;
        private bool isSymbolByIDReceived;
        private bool isSpotsSubscribed;
        private bool isTraderUpdated;
        private bool isReconciled;
        private bool isExecuted;
        private bool isError;
        private bool isTokenInvalid;

        /// <summary>
        /// Order state reported by "orderstatus": 0 means no active order, and 1 to 7 are set by
        /// OnExecution for accepted, rejected, filled, partially filled, expired, cancelled and
        /// cancel rejected. Every order method resets it to 0 first.
        /// </summary>
        private int OrderStatus;
        /// <summary>
        /// Set only when an OrderAccepted execution event arrives; CancelOrder cancels this id.
        /// </summary>
        private long OrderID;

        /// <summary>
        /// Holds the Rx subscriptions made in Connect; Disconnect and Dispose dispose all of them.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private OpenClient _client;
        private App _app;

        /// <summary>
        /// The ';'-separated pieces of the last token-service reply; only the first piece is used.
        /// </summary>
        private string[] TokenStrings;
        /// <summary>
        /// Body of the last token-service reply, reset to empty at the start of each
        /// SendURLGetAsync call.
        /// </summary>
        private string URLResponse;

        /// <summary>
        /// JSON key whose presence in a message's text marks it as a symbol reply worth
        /// deserializing.
        /// </summary>
        private readonly string SymbolIdString = "\"symbolId\":";
        /// <summary>
        /// Prefix the token reply must contain; GetAccessToken strips this many characters from the
        /// start to get the token.
        /// </summary>
        private readonly string AccessTokenString = "accesstoken:";
        /// <summary>
        /// Substring searched for in ProtoOAErrorRes.ErrorCode to raise isTokenInvalid.
        /// </summary>
        private readonly string InvalidTokenString = "CH_ACCESS_TOKEN_INVALID";
        /// <summary>
        /// Each poll loop sleeps this many milliseconds per pass, so 50 passes of 100 ms give a
        /// wait of about 5 seconds.
        /// </summary>
        private readonly int WaitTime = 100; // Polling time wait in ms
        private readonly int NumberWaits = 50; // Number of waits required to achieve WaitTime*NumberWaits timeout
        /// <summary>
        /// Upper bound on account-authorization attempts in Connect, with a 5-second pause after
        /// each failed attempt.
        /// </summary>
        private readonly int NumberAuthTries = 3; // Number of tries to authorise account
        /// <summary>
        /// Upper bound on token fetches in GetAccessTokens.
        /// </summary>
        private readonly int TokenTries = 3; // Number of tries to get token if not existant
        /// <summary>
        /// HttpClient timeout for each token request.
        /// </summary>
        private readonly int Timeout_in_sec = 5; // Timeout in seconds
        /// <summary>
        /// Seconds with no spot event after which a "prices" request reconnects before answering.
        /// </summary>
        private readonly double PriceTimeout = 10.0; // Timeout for receiving prices

        /// <summary>
        /// Indexed by token position, the same order as Tokens, for building replies and requests;
        /// rebuilt on each symbol list reply.
        /// </summary>
        private Spot[] SpotReference;
        /// <summary>
        /// Indexed by server symbol id so event handlers can find the entry for an incoming spot or
        /// symbol record. It is built in the same loop as SpotReference and gets the same object
        /// that was stored there.
        /// </summary>
        private Dictionary<long, Spot> spots;
        /// <summary>
        /// Measures time since the last spot event: OnSpotEvent restarts it, Connect starts it and
        /// Disconnect resets it to zero.
        /// </summary>
        private Stopwatch stopWatch = new Stopwatch();
        /// <summary>
        /// Text returned to the HTTP caller on success; written both by ProcessCommand and by event
        /// handlers such as OnTraderResult and OnExecution.
        /// </summary>
        private string Reply;
        /// <summary>
        /// Text returned after "Error: " when a command fails; written by the helpers and by the
        /// error handlers.
        /// </summary>
        private string Error;
        private readonly string CommandText = "command";

        /// <summary>
        /// Volatile so the loop in MainLoop sees a stop request written by another thread.
        /// </summary>
        private volatile bool _keepGoing = true;

        /// <summary>
        /// Listens on the host named by BPROXY_HOST, or the default host, at Port; the trailing
        /// slash is required for HttpListener prefixes.
        /// </summary>
        private readonly HttpListener Listener = new HttpListener()
        {
            Prefixes = { $"http://{Environment.GetEnvironmentVariable("BPROXY_HOST") ?? "203.0.113.11"}:{Port}/" }
        };

        /// <summary>
        /// Task of the running accept loop; StartWebServer checks it so a second loop is not
        /// started.
        /// </summary>
        private Task _mainLoop;

        public void StartWebServer()
        {
            // Returns early while a previous loop is still running; a completed loop, for example
            // after StopWebServer, can be started again.
            if (_mainLoop != null && !_mainLoop.IsCompleted)
            {
                // WebServer is already running
                return;
            }

            // MainLoop runs synchronously up to its first await, so Listener.Start happens on this
            // call and the rest continues as requests arrive.
            _mainLoop = MainLoop();
        }

        public void StopWebServer()
        {
            // Signal loop to stop
            _keepGoing = false;

            // if a request is never going to show up, we need to stop listening on the context
            // which will throw an HttpListenerException
            lock (Listener)
            {
                // Stopping inside the lock means the stop cannot happen while a request is being
                // processed. It also makes a pending GetContextAsync throw HttpListenerException,
                // which ends MainLoop.
                Listener.Stop();
            }

            // Blocks until MainLoop returns, so the listener is no longer used once this method
            // returns.
            try
            {
                // wait until the main loop is finished
                _mainLoop.Wait();
            }
            catch
            {
                // swallow any exceptions related to a cancelled thread
            }
        }

        /// <summary>
        /// Accepts requests one after another; because each is processed inside lock(Listener)
        /// before the next accept, commands never run concurrently with one another.
        /// </summary>
        private async Task MainLoop()
        {
            // Start is called on every run of the loop, so a listener stopped by StopWebServer is
            // restarted by the next StartWebServer.
            Listener.Start();

            // Listen until told to stop listening
            while (_keepGoing)
            {
                // Any exception other than HttpListenerException is dropped and the loop waits for
                // the next request.
                try
                {
                    // Wait for a connection. Return to caller while we wait.
                    var context = await Listener.GetContextAsync();

                    // lock on the listener for two reasons:
                    // 1) to avoid race conditions on checking Listener.IsListening and calling Stop
                    // 2) to ensure minimum lag time when StopWebServer is waiting for the loop to stop
                    lock (Listener)
                    {
                        // Checked again under the lock, so a request that arrives after
                        // StopWebServer set the flag is dropped without an answer.
                        if (_keepGoing)
                        {
                            ProcessRequest(context);
                        }
                    }

                }
                catch (HttpListenerException)
                {
                    // Occurs after StopWebServer called Listener.Stop
                    break;
                }
                catch (Exception)
                {
                    // ignore any other error and keep listening
                }
            }

            // main loop is finished, caller can now wait on this task if needed
            return;
        }

        /// <summary>
        /// Answers only GET requests whose path starts with "/command"; everything else gets status
        /// 404. The response is disposed in finally, whatever happens.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                bool isOK = false;
                string AnswerString = "";
                if (context.Request.HttpMethod == "GET")
                {
                    // AbsolutePath starts with "/", so "command" found at index 1 means the path
                    // begins "/command".
                    string SearchString = context.Request.Url.AbsolutePath;
                    // Have only preceding "/"
                    if (SearchString.IndexOf(CommandText) == 1)
                    {
                        // Removes "/command/" (7 + 2 characters). For example, "/command/prices"
                        // leaves "prices".
                        var CommandString = SearchString.Remove(0, CommandText.Length + 2); // To remove "/command/" part of path
                        // A success answers with Reply, and a failure answers with "Error: " plus
                        // Error, both as UTF-8 plain text with an explicit content length.
                        if (ProcessCommand(CommandString, context.Request) == true)
                        {
                            AnswerString = Reply;
                        }
                        else
                        {
                            AnswerString = "Error: " + Error;
                        }
                        response.ContentType = "text/plain";
                        var RespBytes = Encoding.UTF8.GetBytes(AnswerString);
                        response.ContentLength64 = RespBytes.Length;
                        response.OutputStream.Write(RespBytes, 0, RespBytes.Length);
                        isOK = true;
                    }
                }
                // Reached with isOK false for non-GET methods and for paths that do not start with
                // "/command".
                if (isOK == false)
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
            } // suppress any error messages
            finally
            {
                // Disposing the response sends it and closes the connection.
                if (response != null)
                    ((IDisposable)response).Dispose();
            }
        }

        /// <summary>
        /// Dispatches one command name and returns true when Reply holds the answer or false when
        /// Error does. All commands except start, status and orderstatus fail with "Not connected"
        /// unless spots are subscribed.
        /// </summary>
        public bool ProcessCommand(string Command, HttpListenerRequest Request)
        {
            switch (Command)
            {
                case "prices":
                    // isSpotsSubscribed is set by OnSubscribed and cleared by OnUnsubscribed,
                    // Disconnect and Connect, so it stands for a live, fully set-up session.
                    if (isSpotsSubscribed == true)
                    {
                        // No spot event for more than 10 seconds is taken as a stalled feed: the
                        // session is torn down without unsubscribing and rebuilt. The 1-second
                        // sleep gives the new subscription time to deliver quotes before they are
                        // read.
                        if (stopWatch.Elapsed.TotalSeconds > PriceTimeout)
                        {
                            Disconnect(false);
                            if (Connect() == false)
                            {
                                return false;
                            }
                            Thread.Sleep(1000);
                        }
                        Reply = "Prices: ";
                        for (int i = 0; i < NumberTokens; i++)
                        {
                            var spotData = SpotReference[i];
                            // Decimals comes from DecimalPlaces and picks the fixed-point format;
                            // a bid of 157.2346 with Decimals 3 prints as "157.235". Each token
                            // adds "bid;ask;" in Tokens order, so the reply is "Prices: " followed
                            // by 2 × NumberTokens values, each followed by ';'.
                            switch (spotData.Decimals)
                            {
                                case 1:
                                    Reply = Reply + spotData.bidPrice.ToString("F1");
                                    Reply = Reply + ";";
                                    Reply = Reply + spotData.askPrice.ToString("F1");
                                    Reply = Reply + ";";
                                    break;
                                case 2:
                                    Reply = Reply + spotData.bidPrice.ToString("F2");
                                    Reply = Reply + ";";
                                    Reply = Reply + spotData.askPrice.ToString("F2");
                                    Reply = Reply + ";";
                                    break;
                                case 3:
                                    Reply = Reply + spotData.bidPrice.ToString("F3");
                                    Reply = Reply + ";";
                                    Reply = Reply + spotData.askPrice.ToString("F3");
                                    Reply = Reply + ";";
                                    break;
                                case 4:
                                    Reply = Reply + spotData.bidPrice.ToString("F4");
                                    Reply = Reply + ";";
                                    Reply = Reply + spotData.askPrice.ToString("F4");
                                    Reply = Reply + ";";
                                    break;
                                default:
                                    Reply = Reply + spotData.bidPrice.ToString("F5");
                                    Reply = Reply + ";";
                                    Reply = Reply + spotData.askPrice.ToString("F5");
                                    Reply = Reply + ";";
                                    break;
                            }
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Replies with each server symbol id in Tokens order, each followed by ';', so
                // callers can map their indexes to server ids.
                case "symbols":
                    if (isSpotsSubscribed == true)
                    {
                        Reply = "SymbolIDs: ";
                        for (int i = 0; i < NumberTokens; i++)
                        {
                            var spotData = SpotReference[i];
                            Reply = Reply + spotData.cTraderSymbolID.ToString();
                            Reply = Reply + ";";
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Refreshes swap rates from the server first, then lists long and short swap per
                // token. "0.#####" drops trailing zeros, so -5.2 prints as "-5.2".
                case "swaps":
                    if (isSpotsSubscribed == true)
                    {
                        if (GetSwapRates() == true)
                        {
                            Reply = "SwapRates: ";
                            for (int i = 0; i < NumberTokens; i++)
                            {
                                var spotData = SpotReference[i];
                                // LongSwap and ShortSwap are already multiplied by 10 in
                                // OnSymbolById.
                                Reply = Reply + spotData.LongSwap.ToString("0.#####");
                                Reply = Reply + ";";
                                Reply = Reply + spotData.ShortSwap.ToString("0.#####");
                                Reply = Reply + ";";
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Allowed in any state; Connect itself drops an existing subscription before
                // reconnecting.
                case "start":
                    if (Connect() == true)
                    {
                        Reply = "Connected";
                    }
                    else
                    {
                        return false;
                    }
                    break;
                // Unsubscribes spots before closing the client, unlike the silent teardown used by
                // "prices" and Connect.
                case "stop":
                    if (isSpotsSubscribed == true)
                    {
                        if (Disconnect(true) == true)
                        {
                            Reply = "Disconnected";
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Always succeeds; it only reports whether the spot subscription is live.
                case "status":
                    if (isSpotsSubscribed == true)
                    {
                        Reply = "Connected";
                    }
                    else
                    {
                        Reply = "Not connected";
                    }
                    break;
                // Reports the state from the last execution event of the current session; Connect
                // resets it to 0, which prints "No active order".
                case "orderstatus":
                    if (isSpotsSubscribed == true)
                    {
                        switch (OrderStatus)
                        {
                            case 1:
                                Reply = "Order accepted ID: " + OrderID.ToString();
                                break;
                            case 2:
                                Reply = "Order rejected";
                                break;
                            case 3:
                                Reply = "Order filled";
                                break;
                            case 4:
                                Reply = "Order partially filled";
                                break;
                            case 5:
                                Reply = "Order expired";
                                break;
                            case 6:
                                Reply = "Order cancelled";
                                break;
                            case 7:
                                Reply = "Order cancel rejected";
                                break;
                            default:
                                Reply = "No active order";
                                break;
                        }
                    }
                    else
                    {
                        Reply = "Not connected";
                    }
                    break;
                // On success Reply already holds the trader message text written by
                // OnTraderResult.
                case "cash":
                    if (isSpotsSubscribed == true)
                    {
                        if (GetCash() == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // On success Reply already holds the reconcile message text written by
                // OnReconcileResult.
                case "reconcile":
                    if (isSpotsSubscribed == true)
                    {
                        if (Reconcile() == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Order methods read their parameters from request headers, not the query string;
                // on success Reply holds the text set by OnExecution.
                case "buy":
                    if (isSpotsSubscribed == true)
                    {
                        if (OpenLongPosition(Request) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                case "sell":
                    if (isSpotsSubscribed == true)
                    {
                        if (OpenShortPosition(Request) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Cancels the order whose id was stored from the last OrderAccepted event; no
                // headers are read.
                case "cancel":
                    if (isSpotsSubscribed == true)
                    {
                        if (CancelOrder(Request) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                case "close":
                    if (isSpotsSubscribed == true)
                    {
                        if (ClosePosition(Request) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Error = "Not connected";
                        return false;
                    }
                    break;
                // Unknown names, including an empty string from a path of exactly "/command/", end
                // up here.
                default:
                    Error = "Not valid command: " + Command;
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a full session: token, client, event subscriptions, app auth, account auth,
        /// symbol list, then spot subscription. Each step waits up to about 5 seconds for its
        /// handler flag and returns false with Error set if it does not arrive; the steps must run
        /// in this order because each request needs the one before to have succeeded.
        /// </summary>
        public bool Connect()
        {
            // Reconnecting over a live session drops it first without unsubscribing, so old
            // subscriptions and the old client are disposed before new ones are made.
            if (isSpotsSubscribed == true)
            {
                Disconnect(false);
            }
            // A new session starts with no known order, so "orderstatus" and "cancel" do not act
            // on an order from the previous connection.
            OrderStatus = 0;
            OrderID = 0;

            // Up to three token fetches with random pauses; on failure no client is created.
            var tokenres = GetAccessTokens(0); // Get access token
            if (tokenres == false)
            {
                Error = "Unable to get access token";
                return false;
            }

            // Port 5035 and a 10-second timeout are passed straight to OpenClient.
            var host = ApiInfo.GetHost(Enum.Parse<OpenAPI.Net.Helpers.Mode>(AccountType, true));
            _client = new OpenClient(host, 5035, TimeSpan.FromSeconds(10));

            // Only ClientId and Secret of this App are used, in the application auth request.
            _app = new App(_clientId, _clientSecret, string.Empty);

            // Set up observer indications
            _disposables.Add(_client.OfType<ProtoOAApplicationAuthRes>().Subscribe(OnApplicationAuth));
            // OfType filters the client's message stream by protobuf type, so each handler sees
            // only its own message kind; all subscriptions are kept for disposal in Disconnect and
            // Dispose.
            _disposables.Add(_client.OfType<ProtoOAAccountAuthRes>().Subscribe(OnAccountAuth));
            _disposables.Add(_client.OfType<ProtoOASymbolsListRes>().Subscribe(OnSymbolList));
            _disposables.Add(_client.OfType<ProtoOASymbolByIdRes>().Subscribe(OnSymbolById));
            _disposables.Add(_client.OfType<ProtoOASubscribeSpotsRes>().Subscribe(OnSubscribed));
            _disposables.Add(_client.OfType<ProtoOAUnsubscribeSpotsRes>().Subscribe(OnUnsubscribed));
            _disposables.Add(_client.OfType<ProtoOASpotEvent>().Subscribe(OnSpotEvent));

            _disposables.Add(_client.OfType<ProtoOATraderRes>().Subscribe(OnTraderResult));
            _disposables.Add(_client.OfType<ProtoOAReconcileRes>().Subscribe(OnReconcileResult));
            _disposables.Add(_client.OfType<ProtoOAExecutionEvent>().Subscribe(OnExecution));
            _disposables.Add(_client.OfType<ProtoOAOrderErrorEvent>().Subscribe(OnOrderError));
            _disposables.Add(_client.OfType<ProtoOAClientDisconnectEvent>().Subscribe(OnClientDisconnect));
            _disposables.Add(_client.OfType<ProtoOAErrorRes>().Subscribe(OnException));


            // Cleared before connecting so the later wait sees only the ProtoOASubscribeSpotsRes
            // from this session.
            isSpotsSubscribed = false;
            // Blocks until the connection is open, because the next step sends the application
            // auth request on it.
            _client.Connect().Wait();

            isAppAuthorized = false;
            // Application auth must succeed before the account auth request below is sent.
            var appAuth = new ProtoOAApplicationAuthReq { ClientId = _app.ClientId, ClientSecret = _app.Secret };
            _client.SendMessage(appAuth).Wait();
            // Waits at most NumberWaits × WaitTime, 5 seconds, and leaves the loop as soon as
            // OnApplicationAuth sets the flag.
            for (int i = 0; (i < NumberWaits) && (isAppAuthorized == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isAppAuthorized != true)
            {
                Error = "Timeout while authorizing trading app";
                return false;
            }

            // Up to NumberAuthTries attempts. If all three fail, retry goes 1, 2, 3 and the loop
            // ends, so the worst case is about three 5-second waits plus three 5-second pauses.
            int retry = 0;
            do
            {
                isAccountAuthorized = false;
                isTokenInvalid = false;
                var accountAuth = new ProtoOAAccountAuthReq()
                {
                    CtidTraderAccountId = _accountID,
                    AccessToken = _token
                };
                _client.SendMessage(accountAuth).Wait();
                for (int i = 0; (i < NumberWaits) && (isAccountAuthorized == false) && (isTokenInvalid == false); i++)
                {
                    Thread.Sleep(WaitTime);
                }
                // An invalid-token error from OnException ends the wait early; a new token is
                // fetched and used in the next attempt because _token is read again when the
                // request is built.
                if (isTokenInvalid == true)
                {
                    RefreshAccessToken();
                }
                // The 5-second pause comes before the next attempt and lets a refreshed token take
                // effect.
                if ((isAccountAuthorized != true) && (retry < (NumberAuthTries)))
                {
                    Thread.Sleep(5000);
                    retry++;
                }
            } while ((isAccountAuthorized != true) && (retry < NumberAuthTries));
            // Reported when the last attempt still failed on the token, even if an earlier attempt
            // timed out.
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                return false;
            }
            if (isAccountAuthorized != true)
            {
                Error = "Timeout while authorizing trading account";
                return false;
            }

            // OnSymbolList sets isSymbolsReceived only when every name in Tokens has a server
            // symbol id, so a missing symbol shows up here as a timeout.
            isSymbolsReceived = false;
            var symRequest = new ProtoOASymbolsListReq
            {
                CtidTraderAccountId = _accountID
            };
            _client.SendMessage(symRequest).Wait();
            for (int i = 0; (i < NumberWaits) && (isSymbolsReceived == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isSymbolsReceived != true)
            {
                Error = "Timeout while authorizing getting symbols list";
                return false;
            }


            // Subscribes to every token's symbol id in one request; the ids come from
            // SpotReference, which OnSymbolList has just rebuilt.
            var spotRequest = new ProtoOASubscribeSpotsReq
            {
                CtidTraderAccountId = _accountID
            };
            // must subscribe to Symbol Spots to recieve spot events
            for (int i = 0; i < NumberTokens; i++)
            {
                var spotData = SpotReference[i];
                spotRequest.SymbolId.Add(spotData.cTraderSymbolID);
            }
            _client.SendMessage(spotRequest).Wait();
            // OnSubscribed sets the flag; until then every connected-only command answers "Not
            // connected".
            for (int i = 0; (i < NumberWaits) && (isSpotsSubscribed == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isSpotsSubscribed != true)
            {
                Error = "Timeout while subscribing to spots";
                return false;
            }
            // Starts the stall timer for "prices" from the moment the subscription is confirmed.
            stopWatch.Reset();
            stopWatch.Start();
            return true;
        }

        /// <summary>
        /// With ShouldUnsubscribe true and a live subscription, it unsubscribes first and waits for
        /// OnUnsubscribed, returning false without closing anything if that times out. Otherwise it
        /// goes straight to disposing subscriptions and the client, clearing the symbol map and the
        /// subscribed flag.
        /// </summary>
        private bool Disconnect(bool ShouldUnsubscribe)
        {
            // disconnect from server
            if ((isSpotsSubscribed == true) && (ShouldUnsubscribe == true))
            {
                var Unsub = new ProtoOAUnsubscribeSpotsReq
                {
                    CtidTraderAccountId = _accountID
                };
                for (int i = 0; i < NumberTokens; i++)
                {
                    var spotData = SpotReference[i];
                    Unsub.SymbolId.Add(spotData.cTraderSymbolID);
                }
                _client.SendMessage(Unsub).Wait();
                for (int i = 0; (i < NumberWaits) && (isSpotsSubscribed == true); i++)
                {
                    Thread.Sleep(WaitTime);
                }
                if (isSpotsSubscribed == true)
                {
                    Error = "Timeout while unsubscribing from spots";
                    return false;
                }
            }
            // Subscriptions are disposed before the client, so no handler runs against the client
            // while it is being disposed.
            _disposables.ForEach(iDisposable => iDisposable.Dispose());
            _client.Dispose();
            if (spots != null)
            {
                spots.Clear();
            }
            // Set here as well because the unsubscribe step is skipped when ShouldUnsubscribe is
            // false.
            isSpotsSubscribed = false;
            stopWatch.Reset();
            return true;
        }

        /// <summary>
        /// Requests trader details and waits for OnTraderResult, which also writes Reply. An
        /// invalid-token error ends the wait early and triggers a token refresh, but the command
        /// still fails and has to be repeated.
        /// </summary>
        private bool GetCash()
        {
            isTraderUpdated = false;
            isTokenInvalid = false;
            var TraderInfo = new ProtoOATraderReq
            {
                CtidTraderAccountId = _accountID
            };
            _client.SendMessage(TraderInfo).Wait();
            // Stops early on the token error so the caller does not wait the full 5 seconds for a
            // reply that will not come.
            for (int i = 0; (i < NumberWaits) && (isTraderUpdated == false) && (isTokenInvalid == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            if (isTraderUpdated != true)
            {
                Error = "Timeout getting cash";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same request-and-poll pattern as GetCash, but for open positions and orders;
        /// OnReconcileResult writes Reply.
        /// </summary>
        private bool Reconcile()
        {
            isReconciled = false;
            isTokenInvalid = false;
            var TraderReconcile = new ProtoOAReconcileReq
            {
                CtidTraderAccountId = _accountID
            };
            _client.SendMessage(TraderReconcile).Wait();
            for (int i = 0; (i < NumberWaits) && (isReconciled == false) && (isTokenInvalid == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            if (isReconciled != true)
            {
                Error = "Timeout getting positions";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requests full symbol details for every token id at once; OnSymbolById stores the scaled
        /// swap rates into the matching Spot entries and sets isSymbolByIDReceived only if all of
        /// them were applied.
        /// </summary>
        private bool GetSwapRates()
        {
            long[] SymbolList = new long[NumberTokens];
            isSymbolByIDReceived = false;
            for (int i = 0; i < NumberTokens; i++)
            {
                var spotData = SpotReference[i];
                SymbolList[i] = spotData.cTraderSymbolID;
            }
            var symbolRequest = new ProtoOASymbolByIdReq
            {
                CtidTraderAccountId = _accountID
            };
            // The ids are in Tokens order, but replies are matched back by id, so the reply order
            // does not matter.
            symbolRequest.SymbolId.AddRange(SymbolList);
            _client.SendMessage(symbolRequest).Wait();
            for (int i = 0; (i < NumberWaits) && (isSymbolByIDReceived == false); i++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isSymbolByIDReceived != true)
            {
                Error = "Timeout while getting swap rates";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads "token", "volume" and "price" headers, checks them, and sends a buy limit order
        /// good for one minute, then waits for an execution event, an order error or a token error.
        /// A header value that does not parse throws, and ProcessRequest catches it without writing
        /// a reply body.
        /// </summary>
        private bool OpenLongPosition(HttpListenerRequest Request)
        {
            int Token = -1;
            long Volume = 0;
            double Price = 0.0;
            OrderStatus = 0;
            var Headers = Request.Headers;
            // Header names are matched case-sensitively against the switch labels; only the first
            // value of each header is used.
            foreach (var key in Headers.AllKeys)
            {
                var values = Headers.GetValues(key);
                switch (key)
                {
                    case "token":
                        Token = Int32.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                    case "volume":
                        Volume = Int64.Parse(values[0],CultureInfo.InvariantCulture);
                        break;
                    case "price":
                        Price = Double.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                }
            }

            // -1 is the "not supplied" marker, so a header of "token: -1" is also reported as
            // missing.
            if (Token == -1)
            {
                Error = "Missing parameter 'token'";
                return false;
            }

            if (Volume == 0)
            {
                Error = "Missing parameter 'volume'";
                return false;
            }

            if (Price == 0.0)
            {
                Error = "Missing parameter 'price'";
                return false;
            }

            // The index must address SpotReference: 0 to NumberTokens − 1, so 62 or above is
            // rejected.
            if (Token < 0 || Token >= NumberTokens)
            {
                Error = "Invalid token index: "+Token.ToString();
                return false;
            }

            var spotData = SpotReference[Token];

            isExecuted = false;
            isError = false;
            isTokenInvalid = false;

            // Volume 5 from the header is sent as 500. The expiry is the local time one minute
            // from now, converted to Unix milliseconds.
            var openPosition = new ProtoOANewOrderReq
            {
                CtidTraderAccountId = _accountID,
                SymbolId = spotData.cTraderSymbolID,
                TradeSide = ProtoOATradeSide.Buy,
                Volume = Volume * 100,              // In cents of volume so 100 is a lot       
                LimitPrice = Price,
                OrderType = ProtoOAOrderType.Limit,
                TimeInForce = ProtoOATimeInForce.GoodTillDate, 
                ExpirationTimestamp = ((DateTimeOffset)DateTime.Now.AddMinutes(1.0)).ToUnixTimeMilliseconds()
            };

            _client.SendMessage(openPosition).Wait(); // Send the order and hopefully get a response inside the event handlers
            int loop;
            // Stops on the first of four things: an execution event, an order or server error, a
            // token error, or 50 passes of 100 ms.
            for (loop = 0; (loop < NumberWaits) && (isExecuted == false) && (isTokenInvalid == false) && (isError == false); loop++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            // The loop only reaches NumberWaits when none of the three flags was set.
            if (loop >= NumberWaits)
            {
                Error = "Timeout opening long position";
                return false;
            }
            // Reached after an order or server error; Error already holds the message written by
            // OnOrderError, OnClientDisconnect or OnException.
            if (isExecuted == false)
            {
                return false;
            }  
            return true;
        }

        /// <summary>
        /// Mirror of OpenLongPosition with TradeSide Sell; the same header rules, volume scaling,
        /// one-minute expiry and wait apply.
        /// </summary>
        private bool OpenShortPosition(HttpListenerRequest Request)
        {
            int Token = -1;
            long Volume = 0;
            double Price = 0.0;
            OrderStatus = 0;
            var Headers = Request.Headers;
            foreach (var key in Headers.AllKeys)
            {
                var values = Headers.GetValues(key);
                switch (key)
                {
                    case "token":
                        Token = Int32.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                    case "volume":
                        Volume = Int64.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                    case "price":
                        Price = Double.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                }
            }

            if (Token == -1)
            {
                Error = "Missing parameter 'token'";
                return false;
            }

            if (Volume == 0)
            {
                Error = "Missing parameter 'volume'";
                return false;
            }

            if (Price == 0.0)
            {
                Error = "Missing parameter 'price'";
                return false;
            }

            if (Token < 0 || Token >= NumberTokens)
            {
                Error = "Invalid token index: " + Token.ToString();
                return false;
            }

            // Token has been checked against 0 to NumberTokens − 1 above, so this index is in
            // range.
            var spotData = SpotReference[Token];
            isExecuted = false;
            isError = false;
            isTokenInvalid = false;
            var openPosition = new ProtoOANewOrderReq
            {
                CtidTraderAccountId = _accountID,
                SymbolId = spotData.cTraderSymbolID,
                TradeSide = ProtoOATradeSide.Sell,
                Volume = Volume * 100, // In cents of volume so 100 is a lot
                LimitPrice = Price,
                OrderType = ProtoOAOrderType.Limit,
                TimeInForce = ProtoOATimeInForce.GoodTillDate,
                ExpirationTimestamp = ((DateTimeOffset)DateTime.Now.AddMinutes(1.0)).ToUnixTimeMilliseconds()
            };

            _client.SendMessage(openPosition).Wait(); // Send the order and hopefully get a response inside the event handlers
            int loop;
            for (loop = 0; (loop < NumberWaits) && (isExecuted == false) && (isError == false) && (isTokenInvalid == false); loop++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            if (loop >= NumberWaits)
            {
                Error = "Timeout opening short position";
                return false;
            }
            if (isExecuted == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the given volume of one position. "posid" and "volume" come from headers, and 0
        /// in either means missing. Volume is scaled by 100 as for new orders, then it waits like
        /// the order methods.
        /// </summary>
        private bool ClosePosition(HttpListenerRequest Request)
        {
            long PosID = 0;
            long Volume = 0;
            OrderStatus = 0;
            var Headers = Request.Headers;
            foreach (var key in Headers.AllKeys)
            {
                var values = Headers.GetValues(key);
                switch (key)
                {
                    case "posid":
                        PosID = Int64.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                    case "volume":
                        Volume = Int64.Parse(values[0], CultureInfo.InvariantCulture);
                        break;
                }
            }

            // 0 is the "not supplied" marker for the position id.
            if (PosID == 0)
            {
                Error = "Missing parameter 'posid'";
                return false;
            }

            if (Volume == 0)
            {
                Error = "Missing parameter 'volume'";
                return false;
            }

            isExecuted = false;
            isError = false;
            isTokenInvalid = false;

            // Volume 2 from the header is sent as 200.
            var ClosePosition = new ProtoOAClosePositionReq
            {
                CtidTraderAccountId = _accountID,
                PositionId = PosID,
                Volume = Volume * 100 // In cents of volume so 100 is a lot
            };

            _client.SendMessage(ClosePosition).Wait(); // Send the order and hopefully get a response inside the event handlers
            int loop;
            for (loop = 0; (loop < NumberWaits) && (isExecuted == false) && (isError == false) && (isTokenInvalid == false); loop++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            if (loop >= NumberWaits)
            {
                Error = "Timeout closing position";
                return false;
            }
            if (isExecuted == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels the order whose id OnExecution stored at OrderAccepted and waits for its
        /// execution event. If no order was accepted in this session, OrderID is 0 and that value
        /// is sent.
        /// </summary>
        private bool CancelOrder(HttpListenerRequest Request)
        {
            OrderStatus = 0;
            isExecuted = false; 
            isError = false;
            isTokenInvalid = false;
            // The trailing comma in the initializer is allowed in C#.
            var cancelOrder = new ProtoOACancelOrderReq
            {
                CtidTraderAccountId = _accountID,
                OrderId = OrderID,
            };

            _client.SendMessage(cancelOrder).Wait(); // Send the order and hopefully get a response inside the event handlers
            int loop;
            for (loop = 0; (loop < NumberWaits) && (isExecuted == false) && (isError == false) && (isTokenInvalid == false); loop++)
            {
                Thread.Sleep(WaitTime);
            }
            if (isTokenInvalid == true)
            {
                Error = "Invalid access token";
                RefreshAccessToken();
                return false;
            }
            if (loop >= NumberWaits)
            {
                Error = "Timeout canceling order";
                return false;
            }
            if (isExecuted == false)
            {
                return false;
            }
            return true;
        }

        #region Events

        /// <summary>
        /// Flips the flag polled by Connect; the message content is not read.
        /// </summary>
        private void OnApplicationAuth(ProtoOAApplicationAuthRes message)
        {
            isAppAuthorized = true;
        }

        /// <summary>
        /// Flips the flag polled by the auth loop in Connect; the message content is not read.
        /// </summary>
        private void OnAccountAuth(ProtoOAAccountAuthRes message)
        {
            isAccountAuthorized = true;
        }

        /// <summary>
        /// Builds SpotReference and spots from the server's symbol list. The message is converted
        /// to JSON text and deserialized into Symbollist, then each name in Tokens is matched to
        /// its symbol id.
        /// </summary>
        private void OnSymbolList(ProtoOASymbolsListRes message)
        {
            int n;
            long idnum;
            string MessageString;
            bool abort = false;
            MessageString = message.ToString();
            if (MessageString != null)
            {
                // Google.Protobuf's ToString renders the message as JSON, so the key text can be
                // found; > 0 works because the key can never be the first character of a JSON
                // object.
                if (MessageString.IndexOf(SymbolIdString) > 0)
                {
                    // If this is true then it must be the symbol reply we need
                    try
                    {
                        JsonSerializerSettings JSONSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };
                        // Unknown JSON members are ignored, so only the fields Symbollist declares
                        // are read.
                        Symbollist symbolType = JsonConvert.DeserializeObject<Symbollist>(MessageString, JSONSettings);
                        SpotReference = new Spot[NumberTokens]; // No. of entries must match Token list
                        spots = new Dictionary<long, Spot>(NumberTokens);
                        // Linear search per token over the whole list, one outer pass for each
                        // token, in Tokens order.
                        for (n = 0; n < (NumberTokens);n++)
                        {
                            idnum = -1;
                            foreach (Symbol symbol in symbolType.symbol)
                            {
                                if (symbol.symbolName == Tokens[n])
                                {
                                    idnum = symbol.symbolId;
                                    break;
                                }
                            }
                            // A token with no match leaves its SpotReference slot null and
                            // prevents isSymbolsReceived, so Connect times out at the symbol step.
                            if (idnum < 0)
                            {
                                abort = true;
                            }
                            else
                            {
                                // Decimals and MinPrice come from the arrays at the same index,
                                // which is why Tokens, DecimalPlaces and MinimumValidPrices must
                                // line up one to one.
                                SpotReference[n] = new Spot {Token = Tokens[n], cTraderSymbolID = idnum, Decimals = DecimalPlaces[n],
                                    MinPrice = MinimumValidPrices[n]};
                                spots.Add(idnum, SpotReference[n]);
                            }

                        }                   
                    }

                    catch (Exception)
                    {
                    }
                    // Only a complete match of every token signals Connect that the symbol list is
                    // ready.
                    if (abort == false)
                    {
                        isSymbolsReceived = true;
                    }
                }
            }
        }

        /// <summary>
        /// Applies swap rates from a symbol-details reply to the Spot entries found by id. Any
        /// failure, for example an id missing from spots, is caught and leaves isSymbolByIDReceived
        /// false so GetSwapRates reports a timeout.
        /// </summary>
        private void OnSymbolById(ProtoOASymbolByIdRes message)
        {
            long idnum;
            string MessageString;
            bool abort = false;
            MessageString = message.ToString();
            // Writes the whole reply to the console before it is parsed.
            Console.WriteLine(MessageString);
            if (MessageString != null)
            {
                if (MessageString.IndexOf(SymbolIdString) > 0)
                {
                    // If this is true then it must be the symbol by ID reply we need
                    try
                    {
                        JsonSerializerSettings JSONSettings = new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            MissingMemberHandling = MissingMemberHandling.Ignore
                        };
                        SymbolByID symbolType = JsonConvert.DeserializeObject<SymbolByID>(MessageString, JSONSettings);

                        // Entries already updated before an exception keep their new values even
                        // though the whole reply is then treated as failed.
                        foreach (SymbolFull symbol in symbolType.symbol)
                        {
                            idnum = symbol.symbolId;
                            // Throws KeyNotFoundException for an id that is not among the
                            // subscribed tokens, which the catch below turns into a failed reply.
                            Spot spotData = spots[idnum];
                            spotData.LongSwap = symbol.swapLong * 10; // Swap rates are scaled by a factor of 10
                            spotData.ShortSwap = symbol.swapShort * 10; // Swap rates are scaled by a factor of 10
                        }
                    }

                    catch (Exception)
                    {
                        // Keeps isSymbolByIDReceived false, so GetSwapRates waits out its full 5
                        // seconds and reports a timeout.
                        abort = true;
                    }
                    if (abort == false)
                    {
                        isSymbolByIDReceived = true;
                    }
                }
            }
        }

        /// <summary>
        /// Confirms the spot subscription that Connect waits for; from here on the connected-only
        /// commands are allowed.
        /// </summary>
        private void OnSubscribed(ProtoOASubscribeSpotsRes message)
        {
            
            isSpotsSubscribed = true;
        }

        /// <summary>
        /// Confirms the unsubscribe that Disconnect(true) waits for.
        /// </summary>
        private void OnUnsubscribed(ProtoOAUnsubscribeSpotsRes message)
        {

            isSpotsSubscribed = false;
        }

        /// <summary>
        /// Every spot event restarts the stall timer, even one whose prices are then rejected.
        /// </summary>
        private void OnSpotEvent(ProtoOASpotEvent spot)
        {
            // cTrader dropping or not sending some prices for some reason, manifesting in  wild changes of bid and ask prices
            // Have tries to set up filters to reject values which are very similar to current
            // values for desired pip number, to avoid bad quality data being received by FIX Bridge.
            // Takes advantage of prices having to be decimal based, and hence don't usually change dramatically from one to next.
            stopWatch.Reset();
            stopWatch.Start();
            try
            {
                // An id not in spots throws, and the empty catch drops that event.
                Spot spotData = spots[spot.SymbolId];
                if (spot.HasBid)
                {
                    // Bid and Ask arrive as integers scaled by 100000, so 110523 becomes 1.10523.
                    double newBidPrice = spot.Bid*0.00001;
                    double oldBidPrice;
                    // A bid at or below the symbol's floor is dropped without changing the stored
                    // price.
                    if (newBidPrice > spotData.MinPrice) // Some prices come through incorrect in the cTrader data feed ... just ignore them
                    {
                        oldBidPrice = spotData.bidPrice;
                        // The first accepted bid skips the drift check while BidPriceInit is true.
                        // After that, a new bid must lie within 90%–110% of the stored one; for a
                        // stored 1.10000, 1.21000 is taken and 1.25000 is dropped.
                        if ((spotData.BidPriceInit == true) || ((newBidPrice >= oldBidPrice * MinimumCheckDrift) && (newBidPrice <= oldBidPrice * MaximumCheckDrift)))
                        {
                            spotData.bidPrice = newBidPrice;
                            spotData.BidPriceInit = false;
                        }
                    }
                }
                if (spot.HasAsk)
                {
                    // Ask follows the same scale, floor and drift rules as bid, tracked with its
                    // own AskPriceInit flag.
                    double newAskPrice = spot.Ask*0.00001;
                    double oldAskPrice;
                    if (newAskPrice > spotData.MinPrice) // Some prices come through incorrect in the cTrader data feed ... just ignore them
                    {
                        oldAskPrice = spotData.askPrice;
                        if ((spotData.AskPriceInit == true) || ((newAskPrice >= oldAskPrice * MinimumCheckDrift) && (newAskPrice <= oldAskPrice * MaximumCheckDrift)))
                        {
                            spotData.askPrice = newAskPrice;
                            spotData.AskPriceInit = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// The server's reply text becomes the answer to "cash"; the flag lets GetCash stop
        /// waiting.
        /// </summary>
        private void OnTraderResult(ProtoOATraderRes message)
        {
            Reply = "Server Reply: " + message.ToString();
            isTraderUpdated = true;
        }

        /// <summary>
        /// The server's reply text becomes the answer to "reconcile".
        /// </summary>
        private void OnReconcileResult(ProtoOAReconcileRes message)
        {
            Reply = "Server Reply: " + message.ToString();
            isReconciled = true;
        }

        /// <summary>
        /// Turns each execution event into Reply text and an OrderStatus code that "orderstatus"
        /// reads. All seven order outcomes set isExecuted, which ends the wait in the order
        /// methods, so a rejected order still counts as a successful command whose reply says
        /// "Order rejected".
        /// </summary>
        private void OnExecution(ProtoOAExecutionEvent executionEvent)
        {
            switch (executionEvent.ExecutionType)
            {
                case ProtoOAExecutionType.OrderAccepted:
                    OrderID = executionEvent.Order.OrderId;
                    Reply = "Order accepted ID: " + OrderID.ToString();
                    OrderStatus = 1;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderRejected:
                    Reply = "Order rejected";
                    OrderStatus = 2;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderFilled:
                    Reply = "Order filled";
                    OrderStatus = 3;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderPartialFill:
                    Reply = "Order partially filled";
                    OrderStatus = 4;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderExpired:
                    Reply = "Order expired";
                    OrderStatus = 5;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderCancelled:
                    Reply = "Order cancelled";
                    OrderStatus = 6;
                    isExecuted = true;
                    break;
                case ProtoOAExecutionType.OrderCancelRejected:
                    Reply = "Order cancel rejected";
                    OrderStatus = 7;
                    isExecuted = true;
                    break;
                // Swap and other event types update Reply but not isExecuted, so an order method
                // waiting at that moment keeps polling.
                case ProtoOAExecutionType.Swap:
                    Reply = "Swap";
                    break;
                default:
                    Reply = "Order execution event";
                    break;
            }
        }

        /// <summary>
        /// Setting isError ends an order method's wait; that method then returns false with this
        /// message as Error.
        /// </summary>
        private void OnOrderError(ProtoOAOrderErrorEvent message)
        {
            Error = message.ToString();
            isError = true;
        }

        /// <summary>
        /// A server-initiated disconnect tears the session down without unsubscribing.
        /// isSpotsSubscribed then reads false, so commands answer "Not connected" until "start" is
        /// sent.
        /// </summary>
        private void OnClientDisconnect(ProtoOAClientDisconnectEvent message)
        {
            Error = message.ToString();
            isError = true;
            // Runs on the event thread, so it can dispose the client while a request thread is
            // still polling.
            Disconnect(false);
        }

        /// <summary>
        /// Handles generic server error responses: an error code containing the invalid-token
        /// marker raises isTokenInvalid, and every error raises isError so any pending order wait
        /// ends.
        /// </summary>
        private void OnException(ProtoOAErrorRes error)
        {
            if (error.ErrorCode != null)
            {
                // ErrorCode is a string; a substring match catches the marker wherever it appears
                // in the code.
                if (error.ErrorCode.IndexOf(InvalidTokenString) >= 0)
                {
                    Console.WriteLine("Invalid token");
                    isTokenInvalid = true;
                }
            }
            // Only the order and cancel waits check isError; GetCash and Reconcile watch
            // isTokenInvalid instead.
            isError = true; 
        }
        #endregion


        // Send URL to request access token. Can expand to do other requests
        public bool GetAccessToken(int Command)
        {
            // Command 0 and 1 choose between the "T" and "N" suffix families, and AccountNumber
            // picks 1 or 2 within each. Any other combination leaves SendURL empty.
            string SendURL = string.Empty;
            try
            {
                // Command 0 is what Connect and the first step of RefreshAccessToken use; 1 is the
                // alternative that RefreshAccessToken falls back to.
                switch (Command)
                {
                    case 0:
                        switch (AccountNumber)
                        {
                            case 1:
                                SendURL = TokenURL + "T1";
                                break;
                            case 2:
                                SendURL = TokenURL + "T2";
                                break;
                        }
                        break;
                    case 1:
                        switch (AccountNumber)
                        {
                            case 1:
                                SendURL = TokenURL + "N1";
                                break;
                            case 2:
                                SendURL = TokenURL + "N2";
                                break;
                        }
                        break;
                }
                // SendURLGetAsync swallows its own errors and leaves URLResponse empty, so a
                // failed fetch reaches the prefix check below as empty text.
                SendURLGetAsync(SendURL).Wait();
                // Only the first ';'-separated piece is inspected. For example,
                // "accesstoken:abc;other" gives "accesstoken:abc".
                TokenStrings = URLResponse.Split(';');
                _token = TokenStrings[0];
                // A reply without the prefix counts as a failed attempt, so GetAccessTokens
                // retries.
                if (_token.IndexOf(AccessTokenString) < 0)
                {
                    return false;
                }
                // Removes the 12 characters of "accesstoken:" from the start, so "accesstoken:abc"
                // leaves "abc".
                _token = _token.Substring(AccessTokenString.Length);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendURLGetAsync Exception: " + ex.Message);
            }
            return true;
        }

        // Tries to get an access token a number of times, with random delay to avoid overloading server
        public bool GetAccessTokens(int Command)
        {
            // Up to TokenTries calls of GetAccessToken, stopping at the first that returns true.
            bool res;
            var randomNumber = new Random();
            int retry = 0;
            do
            {
                res = GetAccessToken(Command);
                retry++;
                if (res == false)
                {
                    // Random pause of 2000 to 3999 ms after each failed attempt; it also runs
                    // after the last failure, before the method returns false.
                    Thread.Sleep(randomNumber.Next(2000, 4000));
                }
            } while ((res == false) && (retry < TokenTries));
            return res;
        }

        // Gets another token and if unchanged, requests one with the alternative command
        public void RefreshAccessToken()
        {
            // Keeps the current token to compare after the first refresh attempt.
            OldToken = _token;
            GetAccessTokens(0);
            // An unchanged token means command 0 returned the same, still rejected token, so the
            // alternative command is tried; its result is not checked.
            if (_token == OldToken)
            {
                GetAccessTokens(1);
            }
        }

        // Used to get access token from server
        private async Task SendURLGetAsync(string SendURL)
        {
            // Cleared first so a failed request cannot leave the previous reply in place for
            // GetAccessToken to parse.
            URLResponse = string.Empty;
            try
            {
                using (var client = new HttpClient())
                {
                    // Sets a short per-request timeout; a timeout surfaces as
                    // TaskCanceledException and leaves URLResponse empty.
                    client.Timeout = TimeSpan.FromSeconds(Timeout_in_sec); // Need to make it fast so multi threaded doesn't make mistakes
                    using (HttpResponseMessage response = await client.GetAsync(SendURL))
                    using (HttpContent content = response.Content)
                    {
                        URLResponse = await content.ReadAsStringAsync();
                    }
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // timeout, response stays empty
            }
            catch (TaskCanceledException)
            {
                // cancelled, response stays empty
            }
            catch (Exception)
            {
                // any other error, response stays empty
            }
        }

        // Clean up subscriptions and the client
        public void Dispose()
        {
            // Same cleanup as the end of Disconnect, without unsubscribing or changing
            // isSpotsSubscribed.
            _disposables.ForEach(iDisposable => iDisposable.Dispose());
            _client.Dispose();
            if (spots != null)
            {
                spots.Clear();
            }
        }
    }
}
