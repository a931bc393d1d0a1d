namespace Brarato.Net;

/// A creature as another player sees it. Where it is and which way it faces are the same
/// interpolated sample a remote player uses, so the creature glides between server updates like
/// everyone else.
public sealed class RemoteCreature
{
    /// <summary>
    /// Motion is a sample buffer keyed by the creature's id; its name stays empty.
    /// </summary>
    public RemoteCreature(int id, byte kind) { Id = id; Kind = kind; Motion = new RemotePlayer(id, ""); }

    public int Id { get; }
    /// The kind of creature, as the shared code names it.
    public byte Kind { get; }
    /// What the creature is doing, as the server last said.
    public CreatureFlags Flags { get; internal set; }
    /// Where it was, and which way it faced.
    public RemotePlayer Motion { get; }
}
