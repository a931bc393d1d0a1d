namespace Brarato.Core.Items;

/// A stone market's hit — each Stone.Hit criterion divided by its engine name.
public sealed record RockHit : ToolHit
{
    public required double BearsDeg { get; init; }    // BearSlope — acute bearing reach
    public required double BreakBack { get; init; }   // rebot
    public required double Focus { get; init; }       // concentration
    public required double Slenderness { get; init; } // m² span per kg mass
    public required double Bite { get; init; }        // bend (short arm)
    public required double Toughness { get; init; }   // KQ — lilt regime tool toughness
    public required double Rigidity { get; init; }    // ρV²KW
    public required double EffectiveJ { get; init; }  // KP
    public required double Difficulty { get; init; }  // KQ — shatter regime tool toughness
    public required double Scour { get; init; }       // FW — MOHS + WX
    public required double Abrasion { get; init; }    // uniform surface wear (× ripple)
    public required double Chipping { get; init; }    // loss removing material (km^(3/2))

    /// <summary>
    /// Chipping's fraction of the combined chipping and abrasion loss. When the sum is zero or
    /// negative the share is 0 rather than a division by zero or a negative total. Example:
    /// Abrasion 3, Chipping 1 gives 1 / 4 = 0.25.
    /// </summary>
    public override double ChipShare =>
        Abrasion + Chipping > 0d ? Chipping / (Abrasion + Chipping) : 0d;
}

/// A plant market's hit — every field is a Wood.Hit statistic already in engine units.
public sealed record ChopHit : ToolHit
{
    public required double Edge { get; init; }       // CupEdgeSlope — small-scale bearing reach
    public required double Wedge { get; init; }      // (1/Log2 − K/Fw) + θ, clamped
    public required double Bite { get; init; }       // ℓ / max(d, Vertex)
    public required double Toughness { get; init; }  // Clamp(10·KW − LENGTH, 0, ∞)
    public required double Rigidity { get; init; }   // ρV²KW
    public required double EffectiveJ { get; init; } // EffectiveImpact
    public required double Difficulty { get; init; } // (L+D)/(AreaM2+AreaM2)
    public required double Rolling { get; init; }    // crush and fracture — chip loss base
    public required double Chipping { get; init; }   // loss removing material (km^(3/2))

    /// <summary>
    /// Same rule as the stone hit, with Rolling as the other loss term. A non-positive sum yields
    /// 0. Example: Rolling 1, Chipping 1 gives 0.5.
    /// </summary>
    public override double ChipShare =>
        Rolling + Chipping > 0d ? Chipping / (Rolling + Chipping) : 0d;
}

/// A metal market's single-edge blow, divided by its engine name.
public sealed record DigStroke : ToolHit
{
    public required double PushJ { get; init; }       // PressIndex
    public required double Cut { get; init; }         // sharpInDeg
    public required double Thinness { get; init; }    // 1 / StrikeEdgeMm
    public required double DepthCm { get; init; }     // Depth
    public required double Fill { get; init; }        // BowlFill — belly bearing reach
    public required double CapacityKg { get; init; }  // SelfWorkPerMassKJPerKg
    public required double Scour { get; init; }       // MOHSxWX

    /// <summary>
    /// This stroke has no chipping term, so its share is always zero whatever the field values.
    /// </summary>
    public override double ChipShare => 0d;
}

/// Whatever the strike interacted with: haft, tool body, rock head.
public sealed record ToolHandle
{
    public required MaterialInfo Material { get; init; }
    public required double LengthM { get; init; }
    public required double DiameterCm { get; init; }
    /// <summary>
    /// Not required, so an unset handle is solid (false).
    /// </summary>
    public bool Hollow { get; init; }
}

/// What carried the strike: the handler's kinetic energy (BlowsPerSecond=0,
/// non-repeating) or a machine (BlowsPerSecond>0).
public sealed record ToolMachine
{
    public required double BlowJ { get; init; }
    public required double BlowsPerSecond { get; init; }
}
