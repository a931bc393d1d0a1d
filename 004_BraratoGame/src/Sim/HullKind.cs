namespace Brarato.Game.Sim;

/// <summary>The kinds of hull piece that callers match on by name.</summary>
public static class HullKind
{
    /// <summary>The lofted shell's bow section.</summary>
    public const string EnvProw = "env_prow";
    /// <summary>The lofted shell's body sections.</summary>
    public const string EnvShell = "env_shell";
    /// <summary>The kit's top-centre spine strip, which caps the hull's top.</summary>
    public const string TopCap = "spine";
    /// <summary>The kit's large plates laid over flat hull faces.</summary>
    public const string EnvPanelD = "panel";
}
