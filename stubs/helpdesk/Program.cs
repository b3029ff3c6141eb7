// Stand-in for the helpdesk ticket API (Constants.FRESHDESK_URL, not reachable here): the
// command that runs HelpdeskServer on this machine.
//   dotnet run --project stubs/helpdesk -- [--port 8089] [--dir ./helpdesk-tickets]
// Then point the app at it with the preference HELPDESKURL = http://127.0.0.1:8089/api/v2/tickets.
using System;
using System.Threading;

namespace Helpdesk
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8089;
            string dir = "helpdesk-tickets";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--dir") dir = args[i + 1];
                else
                {
                    Console.Error.WriteLine("usage: helpdesk [--port N] [--dir FOLDER]");
                    return 2;
                }
            }

            using (var server = new HelpdeskServer(dir))
            using (var stop = new ManualResetEventSlim())
            {
                server.Start(port);
                Console.WriteLine($"helpdesk: {server.TicketsUrl}, tickets in {server.Folder} (Ctrl+C stops)");
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            return 0;
        }
    }
}
