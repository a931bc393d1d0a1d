using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// An administrator asking the server to stamp one of its blueprints into the world, to be built
/// afterwards like any other construction site. <paramref name="Origin"/> is the block the
/// blueprint's own origin should land on; <paramref name="Turns"/> is a clockwise turn count.
/// </summary>
public readonly record struct PlaceBlueprintMessage(string Blueprint, BlockPos Origin, byte Turns)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)MessageType.PlaceBlueprint);
        w.Put(Blueprint);
        w.PutBlockPos(Origin);
        // Any byte is valid here, because Read reduces Turns modulo 4 to a quarter-turn count from
        // 0 to 3. A 6 arrives as 2.
        w.Put(Turns);
    }

    public static PlaceBlueprintMessage Read(NetDataReader r) =>
        new(r.GetString(), r.GetBlockPos(), (byte)(r.GetByte() % 4));
}
