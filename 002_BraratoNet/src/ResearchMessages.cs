/*
 * Serializes research readings and notebook actions into LiteNetLib writers and parses them back,
 * throwing InvalidDataException on values outside fixed bounds. Each Write emits a leading tag
 * byte, but each Read begins after it, so the caller must consume the tag and choose the reader. A
 * reading payload travels only with the Done stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LiteNetLib.Utils;
using Brarato.Core.Research;

namespace Brarato.Net;

/// <summary>A sample's result. <see cref="Reading"/> is sent only when the stage is done.</summary>
public sealed record ReadingMessage(ReadingStage Stage, float Seconds, Reading? Reading, string Text)
{
    /// <summary>
    /// Fits the single count byte written in Put; Put silently drops lines past it, while Get
    /// rejects larger counts.
    /// </summary>
    public const int MaxLines = 64;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)60); w.Put((byte)Stage); w.Put(Seconds); w.Put(Text);
        // The payload follows only at Done, mirroring Read, which calls Get just for that stage.
        if (Stage == ReadingStage.Done && Reading is { } r) Put(w, r);
    }

    public static void Put(NetDataWriter w, Reading reading)
    {
        w.Put(reading.Id); w.Put(reading.WorldSeconds); w.Put(reading.Substance); w.Put((byte)reading.Kind); w.Put((byte)reading.Element);
        var lines = reading.Lines.Take(MaxLines).ToList();
        w.Put((byte)lines.Count);
        // Line values are narrowed to float on the wire, so Get sees float precision.
        foreach (var l in lines) { w.Put((float)l.Nm); w.Put((float)l.Height); w.Put((float)l.WidthNm); }
    }

    public static ReadingMessage Read(NetDataReader r)
    {
        var stage = (ReadingStage)r.GetByte(); var seconds = r.GetFloat(); var text = r.GetString();
        // Checked after all three fields are read, so the reader has already advanced past them
        // when this throws.
        if (!Enum.IsDefined(stage) || !float.IsFinite(seconds) || seconds < 0) throw new InvalidDataException("A reading's stage or time is invalid.");
        return new(stage, seconds, stage == ReadingStage.Done ? Get(r) : null, text);
    }

    public static Reading Get(NetDataReader r)
    {
        var id = r.GetInt(); var time = r.GetDouble(); var name = r.GetString(); var kind = (ReadingKind)r.GetByte(); var element = r.GetByte();
        if (!Enum.IsDefined(kind) || !double.IsFinite(time)) throw new InvalidDataException("A reading's kind or time is invalid.");
        var count = r.GetByte(); if (count > MaxLines) throw new InvalidDataException("A reading has too many lines.");
        var lines = new List<SpectralLine>(count);
        for (var i = 0; i < count; ++i)
        {
            var nm = r.GetFloat(); var height = r.GetFloat(); var width = r.GetFloat();
            // Any line outside 350–750 nm, height 0–1.5 or width 0–10 aborts the whole reading;
            // for example, a 340 nm line throws.
            if (!float.IsFinite(nm) || !float.IsFinite(height) || !float.IsFinite(width) || nm < 350 || nm > 750 || height < 0 || height > 1.5f || width < 0 || width > 10) throw new InvalidDataException("A reading's line is invalid.");
            lines.Add(new(nm, height, width));
        }
        return new(id, time, name, kind, element, lines);
    }
}

/// <summary>One notebook action.</summary>
public readonly record struct NotebookActionMessage(NotebookCommand Command, string Key, string Text, int A, int B)
{
    public void Write(NetDataWriter w) { w.Put((byte)62); w.Put((byte)Command); w.Put(Key); w.Put(Text); w.Put(A); w.Put(B); }

    public static NotebookActionMessage Read(NetDataReader r)
    {
        var command = (NotebookCommand)r.GetByte();
        if (!Enum.IsDefined(command)) throw new InvalidDataException("Unknown notebook command.");
        // Arguments evaluate left to right, so key, text, A and B are consumed in Write's order.
        return new(command, NotebookMessage.Text(r, 2048), NotebookMessage.Text(r, 4000), r.GetInt(), r.GetInt());
    }
}
