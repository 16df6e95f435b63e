// Stand-in for the Exchange / SMTP mail server: listens on 127.0.0.1 (port 25 unless given) and
// saves each message it receives, with its envelope, as a file in the folder given.
// Usage: Smtp <folder> [port]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Smtp
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Smtp <folder> [port]");
                return 2;
            }
            string folder = args[0];
            int port = args.Length > 1 ? int.Parse(args[1]) : 25;
            Directory.CreateDirectory(folder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SMTP stand-in listening on 127.0.0.1:" + port + ", saving to " + folder);
            while (true)
            {
                // Clients are served one at a time on this loop, while a real SMTP server takes
                // many connections at once.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), folder);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        static void Serve(NetworkStream stream, string folder)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            string from = null;
            StringBuilder recipients = new StringBuilder();
            writer.WriteLine("220 localhost SMTP stand-in ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                if (verb == "EHLO" || verb == "HELO")
                {
                    // The EHLO reply lists no extensions, so a client is offered no STARTTLS, AUTH
                    // or SIZE here, unlike a real server, which lists the ones it supports.
                    writer.WriteLine("250 localhost");
                }
                else if (verb == "MAIL")
                {
                    from = Address(line);
                    recipients.Clear();
                    writer.WriteLine("250 OK");
                }
                else if (verb == "RCPT")
                {
                    recipients.Append("X-Envelope-To: " + Address(line) + "\r\n");
                    writer.WriteLine("250 OK");
                }
                else if (verb == "DATA")
                {
                    // DATA is accepted here even when no MAIL or RCPT came before it, where an RFC
                    // 5321 server answers 503.
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    StringBuilder data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".")
                    {
                        data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml";
                    File.WriteAllText(Path.Combine(folder, name),
                        "X-Envelope-From: " + from + "\r\n" + recipients + data);
                    writer.WriteLine("250 OK queued as " + name);
                }
                else if (verb == "RSET")
                {
                    from = null;
                    recipients.Clear();
                    writer.WriteLine("250 OK");
                }
                else if (verb == "QUIT")
                {
                    writer.WriteLine("221 Bye");
                    return;
                }
                else if (verb == "NOOP")
                {
                    writer.WriteLine("250 OK");
                }
                else
                {
                    writer.WriteLine("502 Command not implemented");
                }
            }
        }

        // The address between the angle brackets of "MAIL FROM:<a@b>" or "RCPT TO:<a@b>".
        static string Address(string line)
        {
            int start = line.IndexOf('<');
            int end = line.LastIndexOf('>');
            return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
