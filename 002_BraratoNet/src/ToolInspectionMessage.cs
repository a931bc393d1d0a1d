using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.Items;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>What a socket connection reads of a tool's inspection.</summary>
/// <remarks>Every line's head is a string, every number a float.</remarks>
public sealed record ToolInspectionMessage(ToolInspection Inspection)
{
    /// <summary>The most lines of any one list sent or read - a client is
    /// anyone who opens a socket, and could claim more.</summary>
    private const int MaxLines = 16;

    public void Write(NetDataWriter w)
    {
        var t = Inspection;
        w.Put((byte)PacketType.ToolInspection);
        w.Put(t.Tool);
        w.Put(t.Name);
        w.Put(t.Subtitle);
        w.Put(t.Record);
        // A tool with 20 works sends a count of 16 and only its first 16 works. The Parts and
        // Driving lists are cut the same way.
        w.Put((byte)Math.Min(t.Works.Count, MaxLines));
        foreach (var work in t.Works.Take(MaxLines))
        {
            w.Put((byte)work.Work);
            w.Put(work.Title);
            // Doubles travel as floats, so the client sees single precision.
            w.Put((float)work.Blocks);
            // the grade's presence travels as a flag of its own
            w.Put(work.Grade is not null);
            if (work.Grade is { } g)
            {
                // These five floats follow only when the flag is true, in this order: Score,
                // Speed, Life, Effort, Safety. Read takes them in the same order.
                w.Put((float)g.Score); w.Put((float)g.Speed); w.Put((float)g.Life);
                w.Put((float)g.Effort); w.Put((float)g.Safety);
            }
            w.Put(work.Summary);
            w.Put(work.WhenNew);
            w.Put(work.Design);
            w.Put((byte)Math.Min(work.Parts.Count, MaxLines));
            foreach (var line in work.Parts.Take(MaxLines))
            {
                w.Put(line.Name);
                w.Put((float)line.Score);
                w.Put(line.Value);
            }
            w.Put((byte)Math.Min(work.Driving.Count, MaxLines));
            foreach (var line in work.Driving.Take(MaxLines))
            {
                w.Put(line.Head);
                w.Put(line.Text);
            }
        }
    }

    public static ToolInspectionMessage Read(NetDataReader r)
    {
        string tool = r.GetString();
        string name = r.GetString();
        string subtitle = r.GetString();
        string record = r.GetString();
        var works = new List<WorkInspection>();
        // Read takes at most 16 works. That holds as long as Write never sends more.
        int count = Math.Min((int)r.GetByte(), MaxLines);
        for (int i = 0; i < count; i++)
        {
            byte kind = r.GetByte();
            // The kind is checked before it is cast and stored, so a WorkInspection never holds an
            // undefined WorkKind.
            if (!Enum.IsDefined((WorkKind)kind)) throw new InvalidDataException("An inspection names a kind of work there isn't.");
            string work = r.GetString();
            // Blocks is bounded only by float.MaxValue, so in practice this only clamps negatives
            // to 0 and refuses non-finite values.
            double blocks = Stat(r.GetFloat(), float.MaxValue);
            ToolGrade? grade = null;
            if (r.GetBool())
            {
                double score = Stat(r.GetFloat(), 100);
                // The letter isn't on the wire. It is worked out again from the clamped score, so
                // a sent 130 is graded as 100.
                grade = new ToolGrade(score, ToolRules.Letter(score),
                    Stat(r.GetFloat(), 100), Stat(r.GetFloat(), 100),
                    Stat(r.GetFloat(), 100), Stat(r.GetFloat(), 100));
            }
            string summary = r.GetString();
            string whenNew = r.GetString();
            string design = r.GetString();
            var parts = new List<GradeLine>();
            for (int j = 0, m = Math.Min((int)r.GetByte(), MaxLines); j < m; j++)
                parts.Add(new GradeLine(r.GetString(), Stat(r.GetFloat(), 100), r.GetString()));
            var driving = new List<DrivingLine>();
            for (int j = 0, m = Math.Min((int)r.GetByte(), MaxLines); j < m; j++)
                driving.Add(new DrivingLine(r.GetString(), r.GetString()));
            works.Add(new WorkInspection
            {
                Work = (WorkKind)kind, Title = work, Blocks = blocks, Grade = grade,
                Summary = summary, WhenNew = whenNew, Design = design,
                Parts = parts, Driving = driving
            });
        }
        return new ToolInspectionMessage(new ToolInspection
        {
            Tool = tool, Name = name, Subtitle = subtitle, Works = works, Record = record
        });
    }

    /// <summary>A figure inside what it means, or refused.</summary>
    /// <remarks>A value past the bound is clamped to it, and one that isn't
    /// a finite number is refused, so it never lands in a player's window
    /// as "NaN".</remarks>
    internal static double Stat(float value, float most)
    {
        if (!float.IsFinite(value)) throw new InvalidDataException("An inspection holds an invalid number.");
        // 130.5 becomes 100 and -3 becomes 0.
        return Math.Clamp(value, 0, most);
    }
}
