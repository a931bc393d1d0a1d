namespace Brarato.Game.Common.Net;

/// <summary>Opened with <c>using static</c> by RaidSim's snapshot code.</summary>
public static class Snapshot
{
}
