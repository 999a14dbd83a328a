// Stand-in for a SharePoint server (and for the OAuth2 sign-in service's token endpoint), used to
// run the O365Comm library here: the command line. SharePointServer.exe PORT DATAFILE serves the
// site of DATAFILE on http://127.0.0.1:PORT/ until Enter or Ctrl+C (with no console input, until
// it is killed).
using System;
using System.Globalization;
using System.Threading;

namespace SharePointServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
            {
                Console.Error.WriteLine("usage: SharePointServer.exe PORT DATAFILE");
                return 2;
            }
            using (var server = new StandInServer(args[1], port))
            {
                server.Start();
                Console.WriteLine(server.SiteUri);
                Console.WriteLine("token endpoint: " + server.TokenEndpointUri);
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                var done = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                var input = new Thread(() =>
                {
                    try
                    {
                        if (Console.In.ReadLine() != null) done.Set();
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                input.Start();
                done.WaitOne();
            }
            return 0;
        }
    }
}
