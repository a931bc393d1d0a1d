/*
 * Declares two records: a scored best design, and a tried combination of head, handle, fastening
 * and tool.
 */
namespace Brarato.Core.Items
{
    public record BestDesign(double Score, string Design, string ToolId = null);
    public record TriedDesign(string Name, Pattern Head, Pattern Handle, FasteningType Fastening, HeldTool Tool);
}
