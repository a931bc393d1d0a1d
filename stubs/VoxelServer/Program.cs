// A stand-in for the voxel game's server, which is not in the code.
using Brarato.Net;
using Brarato.VoxelServer;

int port = Protocol.DefaultPort;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i].StartsWith("--port=")) port = int.Parse(args[i]["--port=".Length..]);
}

using var server = new Server(port);
server.Start();
Console.WriteLine($"Voxel server on 127.0.0.1:{server.Port}");
using var stop = new CancellationTokenSource();
new Thread(() => { while (Console.ReadLine() is { } line) server.Type(line); }) { IsBackground = true }.Start();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
server.Run(stop.Token);
return 0;
