/*
 * Carries a deployment check's verdict and every error it found.
 */
namespace Brarato.Core.Matchmaking;

/// <summary>
/// Group-wide errors carry Guid.Empty as their PlayerId.
/// </summary>
public sealed record DeploymentValidation(bool IsValid, IReadOnlyList<(Guid PlayerId, string Code)> Errors);
