using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pulse.Tests
{
    /// <summary>
    /// A minimal POP3 server on 127.0.0.1 over one mailbox: messages deleted in a session are
    /// removed when it quits.
    /// </summary>
    public sealed class Pop3Listener : LoopbackLineServer
    {
        public readonly List<string> Messages = new List<string>();

        protected override void serve(StreamReader reader, StreamWriter writer)
        {
            var deleted = new HashSet<int>();
            writer.WriteLine("+OK ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split(' ');
                var command = parts[0].ToUpperInvariant();
                int number;
                int.TryParse(parts.Length > 1 ? parts[1] : "", out number);
                var live = Enumerable.Range(1, Messages.Count).Where(x => !deleted.Contains(x)).ToList();
                if (command == "CAPA") writer.Write("+OK\r\nUSER\r\nUIDL\r\n.\r\n");
                else if (command == "STAT") writer.WriteLine("+OK {0} {1}", live.Count, live.Sum(x => Messages[x - 1].Length));
                else if (command == "LIST") writer.Write("+OK\r\n" + string.Concat(live.Select(x => x + " " + Messages[x - 1].Length + "\r\n")) + ".\r\n");
                else if (command == "UIDL") writer.Write("+OK\r\n" + string.Concat(live.Select(x => x + " m" + x + "\r\n")) + ".\r\n");
                else if (command == "RETR") writer.Write("+OK\r\n" + Messages[number - 1].Replace("\r\n.", "\r\n..") + "\r\n.\r\n");
                else if (command == "DELE") { deleted.Add(number); writer.WriteLine("+OK"); }
                else if (command == "QUIT")
                {
                    foreach (var x in deleted.OrderByDescending(x => x)) Messages.RemoveAt(x - 1);
                    writer.WriteLine("+OK bye");
                    break;
                }
                else writer.WriteLine("+OK");
            }
        }
    }
}
