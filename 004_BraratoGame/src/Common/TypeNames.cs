// Other names the raid code reads two types under: a client's action request and a room's damage flags.
global using ClientActionKind = Brarato.Game.Common.Net.ActionKind;
global using InteriorRoomFlags = Brarato.Core.Interior.RoomFlags;
