using System.Text.Json;
using Brarato.Core.Chemistry;

namespace Brarato.Core.Research;

/// <summary>One update for the client: what is missing since <c>after</c>, plus the current pin list. A full update
/// of a still-current kind carries every row; an incremental one carries the new rows and the ids of those gone.</summary>
/// <param name="Full">True when the lists are complete replacements (initial load, or the depth changed).</param>
/// <param name="Substances">New or refreshed per-substance pages; within one page the readings are newest first.</param>
/// <param name="Readings">New trial readings, newest first.</param>
/// <param name="Experiments">New and completed experiments, most recent first.</param>
/// <param name="Procedures">New and completed procedures, most recent first.</param>
/// <param name="ProceduresGone">Ids of procedures that fell off the retained history.</param>
/// <param name="Notes">New and edited note pages, most recently changed first.</param>
/// <param name="NotesGone">Ids of note pages that fell off the retained set of notebooks.</param>
/// <param name="ElementNames">The navigator's element labels, keyed by id, only for the new readings' elements.</param>
/// <param name="Columns">Every known response column name, sorted (the observation vector's fixed order).</param>
/// <param name="Pins">Pinned elements as <c>(cell, element)</c> pairs.</param>
public sealed record NotebookUpdate(
    bool Full,
    IReadOnlyList<SubstancePageData> Substances,
    IReadOnlyList<Reading> Readings,
    IReadOnlyList<Experiment> Experiments,
    IReadOnlyList<Procedure> Procedures,
    IReadOnlyList<int> ProceduresGone,
    IReadOnlyList<NotePage> Notes,
    IReadOnlyList<int> NotesGone,
    IReadOnlyList<(int Element, string Name)> ElementNames,
    IReadOnlyList<string>? Columns = null,
    IReadOnlyList<(int Cell, int Element)>? Pins = null);
