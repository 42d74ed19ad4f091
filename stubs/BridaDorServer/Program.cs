// Starts the stand-in voice service (not the real BridaDor service):
//   dotnet run --project stubs/BridaDorServer -- --port 5087 --token dev-token [--secret S]
using System;
using System.Threading;
using BridaDorServer;

int port = 5087;
string token = null;
string secret = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--token": token = args[i + 1]; break;
        case "--secret": secret = args[i + 1]; break;
    }
}
if (string.IsNullOrEmpty(token))
{
    Console.Error.WriteLine("usage: BridaDorServer --port 5087 --token T [--secret S]");
    return 2;
}

using var server = new VoiceServer(port, token, secret, Console.Out);
server.Start();
Console.WriteLine($"BridaDor stand-in voice service on http://127.0.0.1:{port} (Ctrl+C stops it)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
