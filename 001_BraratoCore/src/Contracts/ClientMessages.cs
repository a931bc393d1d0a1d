using Brarato.Core.Ships;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;

namespace Brarato.Core.Contracts
{
    /// What a party member is currently assigned to. Any combination of
    /// fields can be set.
    public sealed record PartyAssignmentDto(
        // Which ship this member is a participating/chartered member of.
        Guid? ShipId,
        // Which player's active ship this member is crewing.
        Guid? CrewOfPlayerId,
        // What crew station this member holds on their crewOf ship.
        CrewStation? Station,
        // For Cargo-stationed members only — which player they're physically
        // riding in (the Cargo station holder can be on any charterer's ship).
        Guid? CarriedByPlayerId = null);

    /// <summary>
    /// Assignment is declared non-null, so a member with no ship, crew or station still carries a
    /// PartyAssignmentDto whose fields are all null. Ready is kept per member.
    /// </summary>
    public sealed record PartyMemberDto(
        Guid PlayerId,
        string Name,
        bool Ready,
        PartyAssignmentDto Assignment);

    /// <summary>
    /// Code is the value a joining player sends in JoinPartyRequest. LeaderId holds a player id,
    /// like PartyMemberDto.PlayerId.
    /// </summary>
    public sealed record PartyDto(
        Guid Id,
        string Code,
        Guid LeaderId,
        List<PartyMemberDto> Members);
}
