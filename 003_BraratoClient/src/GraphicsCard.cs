using System;
using System.IO;
using System.Linq;
using System.Security;
using Godot;
using Microsoft.Win32;
using Brarato.Core.Display;

namespace Brarato.Client;

/// <summary>
/// Graphics capability detection for dynamic quality settings. Godot's rendering
/// server reports the adapter, the driver's API version, and the renderer in use.
/// On Windows the adapter's video memory is read from the display adapter registry
/// class: among the driver keys whose description matches the name Godot reports,
/// the largest memory figure is kept — the 64-bit qwMemorySize in bytes where present,
/// else the 32-bit MemorySize, stored either as a DWORD or as binary data.
/// </summary>
public static class GraphicsCard
{
    public static string Name => RenderingServer.GetVideoAdapterName();

    public static bool Integrated => RenderingServer.GetVideoAdapterType() is RenderingDevice.DeviceType.IntegratedGpu;

    /// The quality tier suggested for this adapter, from its name, whether it is
    /// integrated, and its video memory.
    public static GraphicsQuality Suggested
        => GraphicsQualities.ForCard(Name, Integrated, VideoMemory);

    /// <summary>
    /// Bytes to whole megabytes, e.g. 4294967296 becomes "4096 MB". The invariant culture keeps the
    /// figure independent of the user's locale.
    /// </summary>
    public static string Describe()
        => $"{Name} ({RenderingServer.GetVideoAdapterVendor()}, {(Integrated ? "built into the processor" : RenderingServer.GetVideoAdapterType().ToString())}, " +
           $"{(VideoMemory is { } vram ? FormattableString.Invariant($"{vram / 1048576.0:0} MB of its own memory") : "its memory unknown")}, " +
           $"{RenderingServer.GetCurrentRenderingMethod()}, driver {RenderingServer.GetVideoAdapterApiVersion()})";

    /// The adapter's own video memory in bytes as its display driver reports it,
    /// or null off Windows / when no registry entry matches.
    private static long? FindVideoMemory(string name)
    {
        // The registry only exists on Windows. This guard also makes the Registry calls below
        // valid for platform analysis.
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            const string ClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            using var root = Registry.LocalMachine.OpenSubKey(ClassRoot);
            if (root == null)
                return null;
            long? best = null;
            // Only the all-digit subkeys are per-adapter driver entries. Other subkeys under the
            // class have no DriverDesc to match.
            foreach (var subKeyName in root.GetSubKeyNames().Where(n => n.All(char.IsAsciiDigit)))
            {
                try
                {
                    using var key = root.OpenSubKey(subKeyName);
                    if (key?.GetValue("DriverDesc") is not string desc)
                        continue;
                    // Either name may contain the other, compared case-insensitively, so a driver
                    // description that differs from the reported name by extra words still
                    // matches.
                    if (!(desc.Equals(name, StringComparison.OrdinalIgnoreCase)
                        || name.Contains(desc, StringComparison.OrdinalIgnoreCase)
                        || desc.Contains(name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // A DWORD comes back as int. The uint cast keeps sizes of 2 GB and more
                    // positive, e.g. -2147483648 becomes 2147483648. The 32-bit values cannot
                    // exceed about 4 GB, which is why the 64-bit value is tried first.
                    var memory = key.GetValue("HardwareInformation.qwMemorySize") is long qword ? qword
                        : key.GetValue("HardwareInformation.MemorySize") switch
                        {
                            int mb => (uint)mb,
                            byte[] { Length: >= 4 } bytes => BitConverter.ToUInt32(bytes, 0),
                            _ => 0L,
                        };
                    // Several driver keys can match one name. The largest non-zero figure wins,
                    // and entries with zero or unreadable memory are ignored.
                    if (memory > 0)
                        best = Math.Max(best ?? 0, memory);
                }
                catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
                {
                    // keys can appear and disappear while we enumerate; skip one and move on
                }
            }
            return best;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            // If the class key itself cannot be read, the memory is reported as unknown.
            return null;
        }
    }

    /// <summary>
    /// Read once per process and cached, using the same adapter name as Name.
    /// </summary>
    public static long? VideoMemory { get; } = FindVideoMemory(RenderingServer.GetVideoAdapterName());
}
