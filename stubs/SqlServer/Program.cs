// SQL Server stand-in: the program. Replaces a SQL Server instance: listens on 127.0.0.1 (TDS) and keeps its
// databases as SQLite files in a data folder.
//   SqlServer [--port] <port> [--data] <data folder> --admin DOMAIN\user [--admin ...]   (port 1433 when left out)
// The --admin Windows logins are the server's administrators (sysadmin); other logins are those created
// with CREATE LOGIN. The server's NTLM_USER_FILE must hold every account that logs in (DOMAIN:user:password
// lines); gss-ntlmssp makes a client log in as the first account of the client's own NTLM_USER_FILE.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 1433;
            string folder = null;
            List<string> admins = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string flag = args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length ? args[i] : null;
                string value = flag != null ? args[++i] : args[i];
                if (flag == "--admin")
                {
                    admins.Add(value);
                }
                else if (flag == "--port" || flag == null && int.TryParse(value, out _))
                {
                    port = int.Parse(value);
                }
                else
                {
                    folder = value;
                }
            }
            if (folder == null)
            {
                Console.Error.WriteLine("usage: SqlServer [[--port] <port>] [--data] <data folder> --admin DOMAIN\\user [--admin ...]");
                return 2;
            }

            Catalog catalog = new Catalog(folder, admins);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + folder);

            using CancellationTokenSource stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Cancel();
            });
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClientAsync(stop.Token).AsTask().Result;
                    // A thread of its own for each session: pooled client connections stay open and
                    // idle, and would starve the thread pool that new logins need.
                    new Thread(() =>
                    {
                        try
                        {
                            new TdsSession(client, catalog).Run();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("session failed: " + e);
                        }
                    }) { IsBackground = true }.Start();
                }
            }
            catch (AggregateException e) when (e.InnerException is OperationCanceledException)
            {
            }
            listener.Stop();
            Console.WriteLine("SQL Server stand-in stopped");
            return 0;
        }
    }
}
