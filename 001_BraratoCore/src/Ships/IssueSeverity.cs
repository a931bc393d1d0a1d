/*
 * Two severities, Warning then Error, so Warning is the default; BuildBlocker is another name for
 * Error.
 */
namespace Brarato.Core.Ships;

public enum IssueSeverity
{
    Warning,
    Error,
    BuildBlocker = Error,
}
