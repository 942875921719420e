namespace Cafeina.InputProfile;

/// <summary>
/// Thresholds for interpreting the motor log — the pause separating sub-movements
/// and the average-speed window used to attribute a click to either the last
/// movement or a following one.
/// </summary>
internal sealed record MotorParams(
    int Version,
    double MovementPauseMs,
    double MicroCorrectionDeg,
    double ClickVelocityWindowMs,
    double MovementOnsetMaxMs,
    double MinSampleMs,
    double MinCurvatureDistance,
    double MaxSpeed)
{
    /// <summary>
    /// These defaults are not clamped here, but every one already lies inside the ranges of
    /// Sanitized.
    /// </summary>
    public static MotorParams Default { get; } = new(
        Version: 3, MovementPauseMs: 150, MicroCorrectionDeg: 135, ClickVelocityWindowMs: 200,
        MovementOnsetMaxMs: 1500, MinSampleMs: 2, MinCurvatureDistance: 0.002, MaxSpeed: 50);

    /// <summary>The direction-reversal angle above which a retargeting step counts as a micro-correction.</summary>
    public double MicroCorrectionRad => MicroCorrectionDeg * Math.PI / 180d;

    /// <summary>
    /// Every threshold is forced into a fixed range so a bad stored value cannot yield a zero or
    /// runaway window, and a version of zero or below becomes 1.
    /// </summary>
    public MotorParams Sanitized() => this with
    {
        MovementPauseMs = Clamp(MovementPauseMs, 20, 2000),
        MicroCorrectionDeg = Clamp(MicroCorrectionDeg, 45, 179),
        ClickVelocityWindowMs = Clamp(ClickVelocityWindowMs, 20, 2000),
        MovementOnsetMaxMs = Clamp(MovementOnsetMaxMs, 100, 10000),
        MinSampleMs = Clamp(MinSampleMs, 0, 100),
        MinCurvatureDistance = Clamp(MinCurvatureDistance, 0, 0.1),
        MaxSpeed = Clamp(MaxSpeed, 1, 10000),
        Version = Version <= 0 ? 1 : Version
    };

    /// <summary>
    /// NaN would pass through both Min and Max, so it is mapped to the lower bound.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => double.IsNaN(value) ? min : Math.Min(max, Math.Max(min, value));
}

/// <summary>
/// A cache keyed by signature. Each item keeps the stamp it was computed for, and a
/// cached value is only returned while the caller's current stamp still matches it.
/// </summary>
internal sealed class ProfileCache<T>
{
    private readonly Dictionary<string, (long Stamp, T Value)> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// A key stored under an older stamp counts as a miss, and the caller is expected to recompute
    /// and call Set.
    /// </summary>
    public bool TryGet(string key, long stamp, out T value)
    {
        if (_entries.TryGetValue(key, out var entry) && entry.Stamp == stamp)
        {
            value = entry.Value;
            return true;
        }

        value = default!;
        return false;
    }

    /// <summary>
    /// Setting overwrites any entry under that key, so only the newest stamp is ever held per key.
    /// </summary>
    public void Set(string key, long stamp, T value) => _entries[key] = (stamp, value);

    /// <summary>Drop every entry.</summary>
    public void Clear() => _entries.Clear();
}
