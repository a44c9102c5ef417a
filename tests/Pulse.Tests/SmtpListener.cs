using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Pulse.Tests
{
    /// <summary>
    /// A message as it arrived: its headers and its decoded body.
    /// </summary>
    public class ReceivedMail
    {
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
        public string To { get { var to = Headers["To"]; return to.Contains("<") ? to.Substring(to.IndexOf('<') + 1).TrimEnd('>') : to; } }
        public string Subject { get { return Headers["Subject"]; } }

        public static ReceivedMail Parse(string data)
        {
            var mail = new ReceivedMail();
            // The data must contain a blank line; without one IndexOf returns -1 and Substring
            // throws.
            var split = data.IndexOf("\r\n\r\n");
            string last = null;
            foreach (var line in data.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                // A folded line starting with a space or tab is joined to the previous header, and
                // the whitespace between the parts is dropped.
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && last != null) { mail.Headers[last] += line.Trim(); continue; }
                var colon = line.IndexOf(':');
                // Every other header line must contain a colon, or Substring throws.
                last = line.Substring(0, colon);
                // A repeated header keeps only its last value.
                mail.Headers[last] = line.Substring(colon + 1).Trim();
            }
            var body = data.Substring(split + 4);
            string encoding;
            mail.Headers.TryGetValue("Content-Transfer-Encoding", out encoding);
            // Line breaks are removed first, because they are not part of the base64 data.
            if (string.Equals(encoding, "base64", StringComparison.OrdinalIgnoreCase))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
            else if (string.Equals(encoding, "quoted-printable", StringComparison.OrdinalIgnoreCase))
            {
                // Soft line breaks are removed before decoding so they never become bytes.
                body = body.Replace("=\r\n", "");
                var bytes = new List<byte>();
                for (int i = 0; i < body.Length; i++)
                {
                    // "=C3=A9" gives the bytes C3 A9, which decode as "é" in UTF-8; an '=' within
                    // the last two characters is kept as a literal.
                    if (body[i] == '=' && i + 2 < body.Length) { bytes.Add(Convert.ToByte(body.Substring(i + 1, 2), 16)); i += 2; }
                    else bytes.Add((byte)body[i]);
                }
                body = Encoding.UTF8.GetString(bytes.ToArray());
            }
            mail.Body = body;
            return mail;
        }
    }

    /// <summary>
    /// A server on 127.0.0.1 that talks a line protocol with one client at a time.
    /// </summary>
    public abstract class LoopbackLineServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads it back once started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        protected LoopbackLineServer()
        {
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Talks with one client until it quits.
        /// </summary>
        protected abstract void serve(StreamReader reader, StreamWriter writer);

        /// <summary>
        /// Clients are served one after another on this thread; Dispose stops the listener, the
        /// blocked accept throws, and the loop ends quietly.
        /// </summary>
        private void accept()
        {
            try
            {
                while (true)
                {
                    // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client
                    // is never left waiting.
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                        serve(new StreamReader(stream, Encoding.ASCII), new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" });
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        public void Dispose() { _listener.Stop(); }
    }

    /// <summary>
    /// A minimal SMTP server on 127.0.0.1 that keeps every message it is sent.
    /// </summary>
    public sealed class SmtpListener : LoopbackLineServer
    {
        /// <summary>
        /// This is filled from the listener thread under a lock on the list, so readers should take
        /// the same lock.
        /// </summary>
        public readonly List<ReceivedMail> Messages = new List<ReceivedMail>();

        protected override void serve(StreamReader reader, StreamWriter writer)
        {
            writer.WriteLine("220 localhost");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var command = line.ToUpperInvariant();
                // Commands are matched case-insensitively, and anything that is not DATA or QUIT
                // just gets 250.
                if (command.StartsWith("DATA"))
                {
                    writer.WriteLine("354 go ahead");
                    // Lines are read until a lone "."; one leading dot is dropped from dot-stuffed
                    // lines.
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    lock (Messages) Messages.Add(ReceivedMail.Parse(data.ToString()));
                    writer.WriteLine("250 queued");
                }
                else if (command.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                else writer.WriteLine("250 ok");
            }
        }
    }
}
