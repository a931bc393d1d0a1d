namespace Brarato.Core.World;

/// <summary>The notices at the Free Zone's edge.</summary>
public enum WardNotice
{
    None,
    Nearing,
    Left,
    Back,
}
