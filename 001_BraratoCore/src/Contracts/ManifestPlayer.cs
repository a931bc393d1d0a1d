using System;

namespace Brarato.Core.Contracts;

/// <summary>
/// One player admitted to a raid; players sharing a PartyId are on one side.
/// </summary>
public sealed record ManifestPlayer(Guid PlayerId, string Name, Guid? PartyId = null);
