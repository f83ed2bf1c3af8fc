// Stand-in for Spotware's OpenAPI.Net: the Open API client, over a plain TCP connection.
// Incoming messages go to the subscribers; the heartbeat is not sent, as the stand-in server keeps idle connections open.
using Google.Protobuf;
using System;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace OpenAPI.Net
{
    public class OpenClient : IObservable<IMessage>, IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly TcpClient _tcpClient = new TcpClient();
        private readonly Subject<IMessage> _messages = new Subject<IMessage>();
        private NetworkStream _stream;

        public OpenClient(string host, int port, TimeSpan heartbeatInterval)
        {
            _host = host;
            _port = port;
        }

        public async Task Connect()
        {
            await _tcpClient.ConnectAsync(_host, _port);
            _stream = _tcpClient.GetStream();
            _ = Task.Run(ReadLoop);
        }

        public Task SendMessage(IMessage message)
        {
            MessageFrame.Write(_stream, message);
            return Task.CompletedTask;
        }

        public IDisposable Subscribe(IObserver<IMessage> observer)
        {
            return _messages.Subscribe(observer);
        }

        public void Dispose()
        {
            _tcpClient.Dispose();
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    _messages.OnNext(MessageFrame.Read(_stream));
                }
            }
            catch (Exception)
            {
                // The connection is closed
            }
        }
    }
}
