namespace Brarato.Core.Research;

/// A weighing reading: the same thing on the pan, twice — in air, then
/// under water — with the density and volume the difference gives.
public sealed record WeighReading(double InAirKg, double InWaterKg,
    double VolumeCm3, double DensityKgPerL)
{
    /// A negative weight under water means the thing floats.
    public bool Floats => InWaterKg < 0;
}
