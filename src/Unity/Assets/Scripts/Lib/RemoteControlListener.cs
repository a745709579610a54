/*
 * Runs a loopback TCP server for remote control. Start reads the port argument, starts listening
 * and launches the accept loop without awaiting it. Each accepted client is served on its own
 * task, which reads UTF-8 lines until the stream ends and writes one answer line per line read.
 * Login lines become a byte frame for the login callback, link lines go to the link callback, and
 * anything else is rejected. Dispose cancels the shared token and stops the listener, which ends
 * the accept loop and pending reads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lib
{
    /// <summary>
    /// Takes remote-control input on the loopback port of --remote-port=N: each line is a chordzy:// link, answered
    /// with the result line, or "login-submit USER&lt;TAB&gt;PASSWORD", whose credentials frame goes to the login handler.
    /// </summary>
    public sealed class RemoteControlListener : IDisposable
    {
        public const string PortArgument = "--remote-port";
        private const string LoginPrefix = "login-submit ";

        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _stop = new();
        private readonly Func<string, Task<string>> _link;
        private readonly Func<byte[], int, Task<string>> _login;

        private RemoteControlListener(TcpListener listener, Func<string, Task<string>> link, Func<byte[], int, Task<string>> login)
        {
            _listener = listener;
            _link = link;
            _login = login;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Listens when the launch names a port (0: any free one); null otherwise.</summary>
        public static RemoteControlListener Start(string[] args, Func<string, Task<string>> link, Func<byte[], int, Task<string>> login)
        {
            // A missing argument gives null, which TryParse rejects, so no listener starts;
            // "--remote-port=0" binds a free port, which Port then reports.
            if (!int.TryParse(RemoteControlLaunch.Argument(args, PortArgument), out var port))
                return null;
            // Binding to loopback means only connections from the same machine are accepted.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var remote = new RemoteControlListener(listener, link, login);
            Console.Error.WriteLine("[REMOTE] listening on 127.0.0.1:" + remote.Port);
            _ = remote.Accept();
            return remote;
        }

        private async Task Accept()
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // ContinueWith runs whether Serve completes or faults, so the client is disposed
                // either way.
                _ = Serve(client).ContinueWith(_ => client.Dispose());
            }
        }

        private async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var reader = new System.IO.StreamReader(stream, Encoding.UTF8);
            var writer = new System.IO.StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            // ReadLineAsync returns null at end of stream, which ends this client's loop.
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                string answer;
                if (line.StartsWith(LoginPrefix, StringComparison.Ordinal))
                {
                    // For "login-submit ann\tpw", the frame holds the UTF-8 bytes of "ann\tpw" (6
                    // bytes).
                    var frame = Encoding.UTF8.GetBytes(line[LoginPrefix.Length..]);
                    answer = _login == null ? "[REMOTE] rejected login-submit" : await _login(frame, frame.Length);
                    // The frame is cleared once the handler returns, so the handler must copy
                    // anything it keeps.
                    Array.Clear(frame);
                }
                else if (line.StartsWith("chordzy://", StringComparison.OrdinalIgnoreCase))
                    answer = await _link(line);
                else
                    answer = "[REMOTE] rejected: not a chordzy:// link";
                await writer.WriteLineAsync(answer);
            }
        }

        public void Dispose()
        {
            // Cancelling first ends the token waits in Accept and Serve.
            _stop.Cancel();
            _listener.Stop();
        }
    }
}
