// Stand-in for AccountLogin's server, started by hand: StubServer.exe [--port N] [--publish FILE]
using System;
using System.Threading;

namespace StubServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 5080;
            string publish = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--publish") publish = args[++i];
            }
            var server = new ChatServer(port, publish);
            server.Start();
            Console.WriteLine("Listening on http://localhost:" + port + "/ (voice relay on UDP " + server.VoicePort + ")" +
                (publish != null ? ", publishing " + publish : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
