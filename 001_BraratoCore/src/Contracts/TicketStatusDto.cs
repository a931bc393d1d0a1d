namespace Brarato.Core.Contracts;

// The Commander's place in the matchmaking queue.
public sealed record TicketStatusDto(
    Guid TicketId,
    TicketState State,
    string RaidType,
    QueueType Queue,
    string Region,
    DateTimeOffset EnqueuedAt,
    Guid? RaidId,
    string? ServerHost,
    int? ServerPort,
    string? JoinToken,
    string? FailureCode,
    string? RaidMode = null);
