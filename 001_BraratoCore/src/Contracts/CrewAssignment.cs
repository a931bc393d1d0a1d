/*
 * Immutable value pairing one player id with one crew station.
 */
using System;
using Brarato.Core.Ships;

namespace Brarato.Core.Contracts;

public sealed record CrewAssignment(Guid PlayerId, CrewStation Station);
