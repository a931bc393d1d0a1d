/*
 * Six deposit forms, valued 0 to 5 in declared order.
 */
namespace Brarato.Core.World.Generation;

public enum DepositStyle
{
    Vein,
    Seam,
    Pod,
    Lens,
    Pipe,
    Disseminated
}
