/*
 * Turns a copied notebook page into bytes and back. Write puts the message type byte first, then
 * the page's fields in a fixed order, cutting each list to a cap and writing how many entries
 * follow. Read takes the same fields in the same order, bounds each string's length and throws
 * InvalidDataException on a count over its cap, a time that is not finite, or a line whose strip
 * index has no reading. Any change to the field order has to be made in both methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Research;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>a copied page on the wire.</summary>
public sealed record PageContentMessage(CopiedPage Page)
{
    /// <summary>
    /// Caps shared by both methods: Write cuts lists to these and Read refuses anything longer.
    /// MaxColumns and MaxCells fit the byte counts they are written as, while MaxLines and MaxRows
    /// need ushort.
    /// </summary>
    private const int MaxLines = 512, MaxColumns = 32, MaxRows = 256, MaxCells = 32,
        MaxHeadLength = 400, MaxCellLength = 100;

    public void Write(NetDataWriter w)
    {
        var c = Page;
        w.Put((byte)MessageType.PageContent);
        w.Put(c.Key); w.Put((byte)c.Kind); w.Put(c.Title); w.Put(c.Copier);
        w.Put(c.WorldSeconds);
        // A page with 9 readings sends a count of 6 and only its first six readings.
        w.Put((byte)Math.Min(c.Readings.Count, 6));
        foreach (var reading in c.Readings.Take(6)) ReadingMessage.Put(w, reading);
        w.Put((ushort)Math.Min(c.Lines.Count, MaxLines));
        foreach (var line in c.Lines.Take(MaxLines))
        {
            // Strip is written as a short; Read takes it as an index into the page's readings,
            // with -1 also allowed.
            w.Put(line.Head); w.Put(line.Text); w.Put((short)line.Strip);
        }
        w.Put((byte)Math.Min(c.Columns.Count, MaxColumns));
        foreach (var column in c.Columns.Take(MaxColumns)) w.Put(column);
        w.Put((ushort)Math.Min(c.Table.Count, MaxRows));
        // Each row is sent as its label, then a byte count of its cells, then the cells.
        foreach (var (label, cells) in c.Table.Take(MaxRows))
        {
            w.Put(label);
            w.Put((byte)Math.Min(cells.Count, MaxCells));
            foreach (var cell in cells.Take(MaxCells)) w.Put(cell);
        }
        w.Put(c.DesignKey); w.Put(c.Proven);
    }

    public static PageContentMessage Read(NetDataReader r)
    {
        // Reads key and kind through a helper shared with PageDefinitionMessage, in the order
        // Write puts them.
        var (key, kind) = PageDefinitionMessage.KeyAndKind(r);
        string title = NotebookMessage.Text(r, 80);
        string copier = NotebookMessage.Text(r, 24);
        double at = r.GetDouble();
        // Rejects NaN and both infinities.
        if (!double.IsFinite(at)) throw new InvalidDataException("A copied page's time isn't a number.");
        var readings = new List<Reading>();
        // The count is checked before the loop, so a count of 7 throws before any reading is read.
        for (int i = 0, n = Count(r.GetByte(), 6); i < n; i++) readings.Add(ReadingMessage.Get(r));
        var lines = new List<PageLine>();
        for (int i = 0, n = Count(r.GetUShort(), MaxLines); i < n; i++)
        {
            string head = NotebookMessage.Text(r, MaxHeadLength);
            string text = NotebookMessage.Text(r, 4000);
            int strip = r.GetShort();
            // Readings come before lines on the wire, so each strip can be checked here: with 3
            // readings, 0 to 2 and -1 pass, and 3 throws.
            if (strip < -1 || strip >= readings.Count)
                throw new InvalidDataException("A copied page's line draws a strip it doesn't have.");
            lines.Add(new PageLine(head, text, strip));
        }
        var columns = new List<string>();
        for (int i = 0, n = Count(r.GetByte(), MaxColumns); i < n; i++) columns.Add(NotebookMessage.Text(r, 40));
        var table = new List<(string, IReadOnlyList<string>)>();
        for (int i = 0, n = Count(r.GetUShort(), MaxRows); i < n; i++)
        {
            string label = NotebookMessage.Text(r, 40);
            var cells = new List<string>();
            for (int j = 0, m = Count(r.GetByte(), MaxCells); j < m; j++) cells.Add(NotebookMessage.Text(r, MaxCellLength));
            table.Add((label, cells));
        }
        // The design key and the proven text end the message, as in Write.
        string design = NotebookMessage.Text(r, 2048);
        string proven = NotebookMessage.Text(r, MaxHeadLength);
        return new PageContentMessage(new CopiedPage(key, kind, title, copier, at,
            lines, readings, columns, table, design, proven));
    }

    /// <summary>
    /// Returns the count unchanged when it is at most the cap, and throws otherwise.
    /// </summary>
    private static int Count(int count, int most)
    {
        if (count > most) throw new InvalidDataException("A copied page holds more than any page can.");
        return count;
    }
}
