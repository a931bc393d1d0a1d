using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>Someone left and their figure should go too.</summary>
public readonly record struct PlayerLeftMessage(int Id)
{
    public void Write(NetDataWriter w)
    {
        // Tag 17; the receiver strips it before calling Read.
        w.Put((byte)17);
        w.Put(Id);
    }

    public static PlayerLeftMessage Read(NetDataReader r) => new(r.GetInt());
}
