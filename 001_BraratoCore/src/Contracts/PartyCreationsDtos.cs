/*
 * Client request records for joining a party and opening a raid ticket.
 */
using System.Collections.Generic;

namespace Brarato.Core.Contracts
{
    public sealed record JoinPartyRequest(string Code);

    /// <summary>
    /// RaidMode defaults to null when omitted.
    /// </summary>
    public sealed record CreateTicketRequest(
        string RaidType,
        QueueType Queue,
        string Region,
        string? RaidMode = null);
}
