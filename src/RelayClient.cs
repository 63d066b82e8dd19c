using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace UnityAC
{
    // One connection to the relay. The whole lifecycle — connect, handshake,
    // serve, reconnect — runs on one background thread. It never touches the
    // Decal client or the window controls.
    //
    // Everything the thread learns is handed to the dispatch thread through a
    // queue, so the model and the UI are only ever changed by one thread at a
    // time and need no locking of their own.
    internal sealed class RelayClient
    {
        // How long to establish the TCP connection.
        private const int ConnectTimeoutMs = 10000;
        // Reads block at most this long. The writer pings every 30 seconds, so
        // 90 seconds of silence means the link is dead.
        private const int ReadTimeoutMs = 90000;
        // Writes block at most this long.
        private const int WriteTimeoutMs = 30000;
        // Outbound keepalive, and how long the writer thread waits for traffic
        // before sending one. Must stay well inside ReadTimeoutMs.
        private const int PingIntervalMs = 30000;

        // Waits between connection attempts; the last value is the ceiling.
        private static readonly int[] BackoffSeconds = { 2, 5, 10, 20, 30, 60 };
        // Once TLS 1.2 proves unsupported, stop trying it for the rest of the
        // process.
        private static volatile bool tls12Unsupported;

        private readonly string host;
        private readonly int port;
        private readonly string pinSha256;     // normalized lower-case, or empty
        private readonly string token;
        private readonly string name;
        private readonly string server;
        private readonly string clientVersion;
        private readonly BlockingQueue<RelayEvent> events = new BlockingQueue<RelayEvent>();
        private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);

        private volatile bool stopping;
        private volatile bool certificateRejected;
        private volatile bool hidden;
        private Thread thread;
        private TcpClient tcp;                 // set while a connection is up
        private BlockingQueue<string> outbound; // null while disconnected
        private readonly object sync = new object();

        public int ProtocolVersion = Protocol.Version;

        public RelayClient(string host, int port, string pinSha256, string token,
                           string name, string server, string clientVersion)
        {
            this.host = host;
            this.port = port;
            this.pinSha256 = NormalizePin(pinSha256);
            this.token = token;
            this.name = name;
            this.server = server;
            this.clientVersion = clientVersion;
        }

        // TLS level agreed on the current connection, or empty.
        public string NegotiatedProtocol { get; private set; }
        public bool Hidden { get { return hidden; } set { hidden = value; } }
        /// <summary>
        /// Outbound is only set after WELCOME, so this is false during the handshake as well as
        /// when offline.
        /// </summary>
        public bool IsConnected { get { lock (sync) return outbound != null; } }

        public void Start()
        {
            thread = new Thread(Run);
            thread.IsBackground = true;          // a hung relay never keeps the process alive
            thread.Name = "Unity relay";
            thread.Start();
        }

        // Ask the thread to stop and close whatever is open. Used when the
        // plugin unloads or the Decal login ends.
        public void Stop()
        {
            stopping = true;
            stopSignal.Set();
            lock (sync)
            {
                // Closing the socket is what wakes a thread blocked in connect or ReadLine; the
                // flag alone would wait out the 90-second read limit.
                if (tcp != null) tcp.Close();
                if (outbound != null) outbound.Close();
            }
        }

        // Queue one protocol line to the relay. False when not connected — in
        // that case the caller must say so rather than pretend the send worked.
        public bool Send(params string[] fields)
        {
            lock (sync)
            {
                // Also false until WELCOME arrives, so nothing can be queued ahead of HELLO.
                if (outbound == null) return false;
                outbound.Enqueue(Protocol.Encode(fields));
                return true;
            }
        }

        // Next thing the relay thread has to say, or false when the queue is
        // empty. Call from the dispatch thread only.
        public bool TryGetEvent(out RelayEvent ev)
        {
            return events.TryDequeue(out ev);
        }

        // --- Relay thread ------------------------------------------------

        private void Run()
        {
            int attempt = 0;
            while (!stopping)
            {
                bool connected = false;
                bool fatal = false;
                try
                {
                    Serve(ref connected, ref fatal);
                }
                catch (Exception ex)
                {
                    // Stop closes the socket, which surfaces here as an exception; it is not
                    // reported as a disconnect.
                    if (!stopping) Post(RelayEventKind.Disconnected, null, null, Describe(ex));
                }
                if (fatal || stopping) break;

                // A connection that worked resets the schedule: a drop an hour
                // from now should retry in 2s again, not 60s.
                if (connected) attempt = 0;
                // attempt 0 waits 2s, 1 waits 5s, and 5 or more all wait 60s.
                int wait = BackoffSeconds[Math.Min(attempt, BackoffSeconds.Length - 1)];
                attempt++;
                // True means Stop signalled, so the wait is cut short and the loop ends.
                if (stopSignal.WaitOne(wait * 1000, false)) break;
            }
        }

        private void Serve(ref bool connected, ref bool fatal)
        {
            BlockingQueue<string> queue;
            TcpClient client = new TcpClient();
            // Checking stopping under the same lock Stop takes means Stop either sees this client
            // and closes it, or this method sees stopping and gives up. A new socket can't slip
            // past a Stop.
            lock (sync)
            {
                if (stopping)
                {
                    client.Close();
                    return;
                }
                tcp = client;
            }

            try
            {
                IAsyncResult pending = client.BeginConnect(host, port, null, null);
                // TcpClient.Connect has no timeout of its own, so the connect is waited on here;
                // on timeout the outer finally closes the client and abandons the pending attempt.
                if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeoutMs, false))
                    throw new TimeoutException("Couldn't reach the Unity relay at " + host + ":" + port + ".");
                client.EndConnect(pending);
                // Protocol lines are small; send each at once rather than batching.
                client.NoDelay = true;

                using (SslStream ssl = new SslStream(client.GetStream(), false,
                                                     new RemoteCertificateValidationCallback(ValidateCertificate)))
                {
                    Authenticate(ssl);
                    // Set after the handshake, so they govern the line traffic, not the TLS
                    // exchange.
                    ssl.ReadTimeout = ReadTimeoutMs;
                    ssl.WriteTimeout = WriteTimeoutMs;
                    LineReader reader = new LineReader(ssl);

                    // HELLO is written directly because the outbound queue doesn't exist until
                    // WELCOME. The empty string keeps the field count the same whether or not
                    // hidden.
                    WriteLine(ssl, Protocol.Encode(
                        Protocol.Hello, ProtocolVersion.ToString(CultureInfo.InvariantCulture),
                        clientVersion, token, name, server, hidden ? Protocol.HiddenFlag : string.Empty));

                    string first = reader.ReadLine();
                    if (first == null) throw new IOException("The relay closed the connection.");
                    string[] reply = Protocol.Decode(first);
                    if (reply[0] == Protocol.Err)
                    {
                        // ERR before WELCOME is the handshake refusing; only a
                        // fatal code stops the retries.
                        if (HandleError(reply)) fatal = true;
                        // Without fatal, Run retries on the backoff schedule; connected is still
                        // false, so the schedule isn't reset.
                        return;
                    }
                    if (reply[0] != Protocol.Welcome) throw new IOException("Unexpected reply from the relay.");

                    queue = new BlockingQueue<string>();
                    // Publishing the queue only now is what turns Send from false to true.
                    lock (sync) outbound = queue;
                    connected = true;
                    Post(RelayEventKind.Connected, reply, null, null);

                    // Outbound has its own thread so writing can block without
                    // holding up the read loop, and so the 90-second read limit
                    // doesn't surprise an idle player.
                    Thread writer = new Thread(() => WriteLoop(ssl, queue, client));
                    writer.IsBackground = true;
                    writer.Name = "Unity relay writer";
                    writer.Start();

                    try
                    {
                        string raw;
                        while (!stopping && (raw = reader.ReadLine()) != null)
                        {
                            string[] fields = Protocol.Decode(raw);
                            // PONG only answers our keepalive; nothing further needs it.
                            if (fields[0] == Protocol.Pong) continue;
                            // A non-fatal ERR was already posted by HandleError, so the next line
                            // skips ERR to avoid posting it twice.
                            if (fields[0] == Protocol.Err && HandleError(fields)) { fatal = true; return; }
                            if (fields[0] != Protocol.Err) Post(RelayEventKind.Message, fields, null, null);
                        }
                    }
                    finally
                    {
                        // Runs on end of stream, on exceptions and on a fatal return alike, so
                        // Send stops accepting lines at once.
                        lock (sync) outbound = null;
                        queue.Close();                 // lets the writer exit its wait
                        NegotiatedProtocol = string.Empty;
                    }
                    // Only a clean end of stream reaches here; failures are reported by Run's
                    // catch instead.
                    if (!stopping) Post(RelayEventKind.Disconnected, null, null, "The relay closed the connection.");
                }
            }
            finally
            {
                // Clears the field only if it still refers to this connection's client.
                lock (sync) { if (ReferenceEquals(tcp, client)) tcp = null; }
                client.Close();
            }
        }

        // Returns true when the error shuts the connection down for good.
        private bool HandleError(string[] fields)
        {
            string code = Protocol.Field(fields, 1);
            string text = Protocol.Field(fields, 2);
            if (Protocol.IsFatal(code))
            {
                Post(RelayEventKind.Fatal, fields, code, text);
                return true;
            }
            Post(RelayEventKind.Message, fields, code, text);
            return false;
        }

        // TLS. Tries TLS 1.2 first; once this PC's .NET proves it can't speak
        // 1.2, later attempts use TLS 1.0 only.
        private void Authenticate(SslStream ssl)
        {
            if (!tls12Unsupported)
            {
                try
                {
                    // Offering both lets the server settle on 1.0 when it must. A runtime that
                    // doesn't know the Tls12 value fails with one of the two exceptions below.
                    ssl.AuthenticateAsClient(host, null, SslProtocols.Tls | SslProtocols.Tls12, false);
                    NegotiatedProtocol = DescribeProtocol(ssl.SslProtocol);
                    return;
                }
                catch (ArgumentException) { tls12Unsupported = true; }
                catch (NotSupportedException) { tls12Unsupported = true; }
                // Retried on a fresh stream; the caller's `using` disposes this one.
                throw new IOException("This PC's .NET 3.5 doesn't support TLS 1.2; retrying with TLS 1.0.");
            }
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls, false);
            NegotiatedProtocol = DescribeProtocol(ssl.SslProtocol);
        }

        // With a pin configured, trust is the certificate's SHA-256 fingerprint
        // and nothing else; without one, the normal certificate checks must
        // pass.
        private bool ValidateCertificate(object sender, X509Certificate certificate,
                                         X509Chain chain, SslPolicyErrors errors)
        {
            bool ok;
            // With a pin, chain and name errors are ignored, so a self-signed certificate passes
            // if its hash matches.
            if (pinSha256.Length > 0)
            {
                if (certificate == null) ok = false;
                else
                {
                    using (SHA256 sha = SHA256.Create())
                        ok = Protocol.ToHex(sha.ComputeHash(certificate.GetRawCertData())) == pinSha256;
                }
            }
            else
            {
                ok = errors == SslPolicyErrors.None;
            }
            // Reset on every check, so Describe only blames the certificate when the latest one
            // failed.
            certificateRejected = !ok;
            return ok;
        }

        private void WriteLoop(SslStream ssl, BlockingQueue<string> queue, TcpClient client)
        {
            try
            {
                while (true)
                {
                    string line;
                    // False both on timeout and when the queue is closed; the next check tells
                    // them apart.
                    bool haveLine = queue.TryDequeue(out line, PingIntervalMs);
                    if (!haveLine)
                    {
                        if (queue.IsClosed) return;
                        WriteLine(ssl, Protocol.Ping);        // keepalive
                        continue;
                    }
                    WriteLine(ssl, line);
                }
            }
            catch (Exception)
            {
                // A failed write means the socket is gone; the read loop sees the
                // same thing a moment later and reports it. Closing here keeps a
                // blocked reader from sitting on a dead connection for 90 seconds.
                try { client.Close(); } catch (Exception) { }
            }
        }

        private static void WriteLine(Stream stream, string line)
        {
            // One UTF-8 line per message, ended by a single newline.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private void Post(RelayEventKind kind, string[] fields, string code, string text)
        {
            RelayEvent ev = new RelayEvent();
            ev.Kind = kind;
            ev.Fields = fields;
            ev.Code = code;
            ev.Text = text;
            events.Enqueue(ev);
        }

        // Turns a connection failure into chat words: no socket exceptions, just
        // the host and port to check first.
        private string Describe(Exception ex)
        {
            // Checked first: a rejected certificate and an unsupported TLS level both surface as
            // AuthenticationException.
            if (ex is AuthenticationException)
            {
                if (certificateRejected)
                {
                    if (pinSha256.Length > 0)
                        return "The relay's certificate doesn't match PinSha256 in unity.ini.";
                    return "The relay's certificate isn't trusted by this PC.";
                }
                return "The secure connection failed. If this keeps happening, this PC may need Microsoft's TLS 1.2 update for .NET 3.5.";
            }
            if (ex is SocketException)
                return "Couldn't reach the Unity relay at " + host + ":" + port + ".";
            // Read timeouts and resets usually arrive this way, wrapped by the stream.
            if (ex is IOException && ex.InnerException is SocketException)
                return "Lost the connection to the Unity relay.";
            return ex.Message;
        }

        private static string DescribeProtocol(SslProtocols protocol)
        {
            switch (protocol)
            {
                case SslProtocols.Tls: return "TLS 1.0";
                case SslProtocols.Tls11: return "TLS 1.1";
                case SslProtocols.Tls12: return "TLS 1.2";
                case SslProtocols.Tls13: return "TLS 1.3";
                // Combined or unrecognised values fall back to the enum's own name.
                default: return protocol.ToString();
            }
        }

        // Accept "AB:CD", "AB CD" and "abcd" alike.
        private static string NormalizePin(string pin)
        {
            if (string.IsNullOrEmpty(pin)) return string.Empty;
            // "AB:CD" and "ab cd" both become "abcd". Trim only removes leading or trailing
            // whitespace other than spaces.
            return pin.Replace(":", string.Empty).Replace(" ", string.Empty)
                .Trim().ToLowerInvariant();
        }
    }
}
