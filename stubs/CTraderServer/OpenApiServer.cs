// Stand-in for cTrader's Open API server, on 127.0.0.1:5035, speaking stubs/OpenAPI.Net's frames.
// One market: the symbols of symbols.csv, their prices on a small random walk, ticked once a second.
// Each account (1 or 2, known by its current token) has a balance, pending limit orders and open positions.
using Google.Protobuf;
using OpenAPI.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CTraderServer
{
    public class OpenApiServer
    {
        private class Symbol
        {
            public long Id;
            public long Point; // One step of the last digit; prices are x 100000
            public long Bid;
            public long Ask => Bid + Spread * Point;
            public double SwapLong;
            public double SwapShort;
        }

        private class Account
        {
            public long Balance = 1000000; // In cents
            public readonly List<ProtoOAOrder> Orders = new List<ProtoOAOrder>();
            public readonly List<ProtoOAPosition> Positions = new List<ProtoOAPosition>();
        }

        private class Session
        {
            public NetworkStream Stream;
            public string Token; // Set by a successful account authorisation
            public readonly HashSet<long> Spots = new HashSet<long>();
        }

        private const long Spread = 20; // In points
        private const double Scale = 100000.0;
        private const string InvalidToken = "CH_ACCESS_TOKEN_INVALID";

        private readonly object _lock = new object();
        private readonly Dictionary<long, Symbol> _symbols = new Dictionary<long, Symbol>();
        private readonly List<ProtoOALightSymbol> _symbolList = new List<ProtoOALightSymbol>();
        private readonly Account[] _accounts = { null, new Account(), new Account() };
        private readonly List<Session> _sessions = new List<Session>();
        private readonly TokenServer _tokenServer;
        private readonly Random _random = new Random();
        private long _lastId;

        public OpenApiServer(TokenServer tokenServer)
        {
            _tokenServer = tokenServer;
            // id,name,digits,bid,swapLong,swapShort
            foreach (var line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "symbols.csv")).Skip(1))
            {
                var fields = line.Split(',');
                var symbol = new Symbol
                {
                    Id = long.Parse(fields[0]),
                    Point = (long)Math.Pow(10, 5 - int.Parse(fields[2])),
                    Bid = (long)Math.Round(double.Parse(fields[3], CultureInfo.InvariantCulture) * Scale),
                    SwapLong = double.Parse(fields[4], CultureInfo.InvariantCulture),
                    SwapShort = double.Parse(fields[5], CultureInfo.InvariantCulture)
                };
                _symbols.Add(symbol.Id, symbol);
                _symbolList.Add(new ProtoOALightSymbol { SymbolId = symbol.Id, SymbolName = fields[1] });
            }
        }

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 5035);
            listener.Start();
            Task.Run(() => Accept(listener));
            Task.Run(Tick);
        }

        private async Task Accept(TcpListener listener)
        {
            while (true)
            {
                var tcpClient = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(tcpClient));
            }
        }

        private void Serve(TcpClient tcpClient)
        {
            var session = new Session { Stream = tcpClient.GetStream() };
            lock (_lock)
            {
                _sessions.Add(session);
            }
            try
            {
                while (true)
                {
                    var message = MessageFrame.Read(session.Stream);
                    lock (_lock)
                    {
                        Handle(session, message);
                    }
                }
            }
            catch (Exception)
            {
                // The connection is closed: its subscription ends quietly
            }
            lock (_lock)
            {
                _sessions.Remove(session);
            }
            tcpClient.Dispose();
        }

        private void Handle(Session session, IMessage message)
        {
            switch (message)
            {
                case ProtoOAApplicationAuthReq request:
                    // Only checks that the client ID and secret are non-empty, whereas the real
                    // Open API rejects the credentials of any application it has not registered.
                    if (request.ClientId == "" || request.ClientSecret == "")
                    {
                        Send(session, new ProtoOAErrorRes { ErrorCode = "CH_CLIENT_AUTH_FAILURE", Description = "Client ID and secret are required" });
                    }
                    else
                    {
                        Send(session, new ProtoOAApplicationAuthRes());
                    }
                    return;
                case ProtoOAAccountAuthReq request:
                    session.Token = request.AccessToken;
                    break;
            }

            // The account authorisation, and every later request, need the connection's token to be current
            var accountNumber = _tokenServer.AccountOf(session.Token);
            if (accountNumber == 0)
            {
                Send(session, new ProtoOAErrorRes { ErrorCode = InvalidToken, Description = "Access token is invalid or replaced" });
                return;
            }
            var account = _accounts[accountNumber];
            switch (message)
            {
                case ProtoOAAccountAuthReq request:
                    // Echoes whatever account ID was asked for as long as the token is current,
                    // whereas the real Open API rejects an account that the token does not grant
                    // access to.
                    Send(session, new ProtoOAAccountAuthRes { CtidTraderAccountId = request.CtidTraderAccountId });
                    break;
                case ProtoOASymbolsListReq:
                    var symbolsList = new ProtoOASymbolsListRes();
                    symbolsList.Symbol.Add(_symbolList);
                    Send(session, symbolsList);
                    break;
                case ProtoOASymbolByIdReq request:
                    var symbolById = new ProtoOASymbolByIdRes();
                    foreach (var id in request.SymbolId.Where(_symbols.ContainsKey))
                    {
                        // Fills only the ID and the two swap rates, whereas the real ProtoOASymbol
                        // also carries the symbol's digits, pip position, lot sizes and other
                        // trading details.
                        symbolById.Symbol.Add(new ProtoOASymbol { SymbolId = id, SwapLong = _symbols[id].SwapLong, SwapShort = _symbols[id].SwapShort });
                    }
                    Send(session, symbolById);
                    break;
                case ProtoOASubscribeSpotsReq request:
                    session.Spots.UnionWith(request.SymbolId.Where(_symbols.ContainsKey));
                    Send(session, new ProtoOASubscribeSpotsRes { CtidTraderAccountId = request.CtidTraderAccountId });
                    SendSpots(session);
                    break;
                case ProtoOAUnsubscribeSpotsReq request:
                    session.Spots.ExceptWith(request.SymbolId);
                    Send(session, new ProtoOAUnsubscribeSpotsRes { CtidTraderAccountId = request.CtidTraderAccountId });
                    break;
                case ProtoOATraderReq:
                    // Sets only the balance, whereas the real response also names the trader's
                    // account ID and fills the trader's other fields.
                    Send(session, new ProtoOATraderRes { Trader = new ProtoOATrader { Balance = account.Balance } });
                    break;
                case ProtoOAReconcileReq:
                    var reconcile = new ProtoOAReconcileRes();
                    reconcile.Position.Add(account.Positions);
                    reconcile.Order.Add(account.Orders);
                    Send(session, reconcile);
                    break;
                case ProtoOANewOrderReq request:
                    if (!_symbols.ContainsKey(request.SymbolId) || request.Volume <= 0)
                    {
                        Send(session, new ProtoOAOrderErrorEvent { ErrorCode = "TRADING_BAD_ORDER", Description = "Unknown symbol or volume not above 0" });
                        break;
                    }
                    // The order type is ignored and every order is matched as a limit order on its
                    // LimitPrice, whereas the real Open API fills a market order at once at the
                    // market price.
                    var order = new ProtoOAOrder
                    {
                        OrderId = ++_lastId,
                        SymbolId = request.SymbolId,
                        TradeSide = request.TradeSide,
                        Volume = request.Volume,
                        LimitPrice = request.LimitPrice,
                        ExpirationTimestamp = request.ExpirationTimestamp
                    };
                    account.Orders.Add(order);
                    SendToAccount(accountNumber, new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderAccepted, Order = order });
                    MatchOrders(accountNumber);
                    break;
                case ProtoOAClosePositionReq request:
                    ClosePosition(session, accountNumber, request);
                    break;
                case ProtoOACancelOrderReq request:
                    var pending = account.Orders.Find(o => o.OrderId == request.OrderId);
                    if (pending == null)
                    {
                        Send(session, new ProtoOAOrderErrorEvent { ErrorCode = "ORDER_NOT_FOUND", Description = "No pending order " + request.OrderId });
                        break;
                    }
                    account.Orders.Remove(pending);
                    SendToAccount(accountNumber, new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderCancelled, Order = pending });
                    break;
            }
        }

        // Closes the volume at the market, long at the bid and short at the ask, and books the profit or loss
        private void ClosePosition(Session session, int accountNumber, ProtoOAClosePositionReq request)
        {
            var account = _accounts[accountNumber];
            var position = account.Positions.Find(p => p.PositionId == request.PositionId);
            if (position == null)
            {
                Send(session, new ProtoOAOrderErrorEvent { ErrorCode = "POSITION_NOT_FOUND", Description = "No open position " + request.PositionId });
                return;
            }
            var symbol = _symbols[position.SymbolId];
            var isLong = position.TradeSide == ProtoOATradeSide.Buy;
            var volume = Math.Min(request.Volume, position.Volume);
            var exitPrice = (isLong ? symbol.Bid : symbol.Ask) / Scale;
            // Volume 100 is a lot of 100000 units, so the profit in cents is the price change x volume x 100000
            account.Balance += (long)Math.Round((exitPrice - position.Price) * (isLong ? 1 : -1) * volume * Scale);
            position.Volume -= volume;
            if (position.Volume == 0)
            {
                account.Positions.Remove(position);
            }
            var order = new ProtoOAOrder
            {
                OrderId = ++_lastId,
                SymbolId = position.SymbolId,
                TradeSide = isLong ? ProtoOATradeSide.Sell : ProtoOATradeSide.Buy,
                Volume = volume
            };
            SendToAccount(accountNumber, new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderFilled, Order = order, Position = position });
        }

        // Fills the account's orders whose limit reaches the market, and expires the ones past their time
        private void MatchOrders(int accountNumber)
        {
            var account = _accounts[accountNumber];
            foreach (var order in account.Orders.ToList())
            {
                var symbol = _symbols[order.SymbolId];
                var isBuy = order.TradeSide == ProtoOATradeSide.Buy;
                if (isBuy ? order.LimitPrice >= symbol.Ask / Scale : order.LimitPrice <= symbol.Bid / Scale)
                {
                    var position = new ProtoOAPosition
                    {
                        PositionId = ++_lastId,
                        SymbolId = order.SymbolId,
                        TradeSide = order.TradeSide,
                        Volume = order.Volume,
                        Price = (isBuy ? symbol.Ask : symbol.Bid) / Scale
                    };
                    account.Orders.Remove(order);
                    account.Positions.Add(position);
                    SendToAccount(accountNumber, new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderFilled, Order = order, Position = position });
                }
                else if (order.ExpirationTimestamp < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    account.Orders.Remove(order);
                    SendToAccount(accountNumber, new ProtoOAExecutionEvent { ExecutionType = ProtoOAExecutionType.OrderExpired, Order = order });
                }
            }
        }

        // Once a second: moves the prices, matches the orders and sends the subscribed prices
        private async Task Tick()
        {
            while (true)
            {
                await Task.Delay(1000);
                lock (_lock)
                {
                    foreach (var symbol in _symbols.Values)
                    {
                        // Each bid moves by a random step of -5 to 5 points each second, whereas
                        // the real Open API streams prices from the market.
                        symbol.Bid += _random.Next(-5, 6) * symbol.Point;
                    }
                    MatchOrders(1);
                    MatchOrders(2);
                    _sessions.ForEach(SendSpots);
                }
            }
        }

        private void SendSpots(Session session)
        {
            foreach (var id in session.Spots)
            {
                Send(session, new ProtoOASpotEvent { SymbolId = id, Bid = (ulong)_symbols[id].Bid, Ask = (ulong)_symbols[id].Ask });
            }
        }

        private void SendToAccount(int accountNumber, IMessage message)
        {
            foreach (var session in _sessions.Where(s => _tokenServer.AccountOf(s.Token) == accountNumber))
            {
                Send(session, message);
            }
        }

        private static void Send(Session session, IMessage message)
        {
            try
            {
                MessageFrame.Write(session.Stream, message);
            }
            catch (Exception)
            {
                // The connection is closed: its read loop ends the session
            }
        }
    }
}
