// Stand-in for the ship-raid game's HTTP API server, which is not in the code: in memory, plain.
using Brarato.GameApi;

var app = GameApiHost.Build(args);
app.Run();
