namespace Cafeina.InputProfile;

/// <summary>
/// How far the newest session lies from the earlier ones: the largest per-feature |z| and the
/// feature it came from.
/// </summary>
internal sealed record DriftScore(bool HasSignal, double Sigma, string TopFeature, int BaselineSessions);

/// <summary>Scores the newest session against the baseline of the sessions before it.</summary>
internal static class DriftEvaluator
{
    public const int MinBaselineSessions = 5;

    /// <summary>
    /// For each feature in the newest session and in at least two baseline sessions,
    /// z = |newest − mean| / sample sd; features with zero spread are skipped.
    /// </summary>
    public static DriftScore Score(IReadOnlyList<Dictionary<string, double>> sessionsOldestFirst)
    {
        int baselineCount = Math.Max(0, sessionsOldestFirst.Count - 1);
        var none = new DriftScore(false, 0, "", baselineCount);
        if (baselineCount < MinBaselineSessions)
            return none;

        Dictionary<string, double> newest = sessionsOldestFirst[baselineCount];
        double sigma = 0;
        string top = "";
        foreach (string key in newest.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            double current = newest[key];
            var values = new List<double>();
            for (var i = 0; i < baselineCount; i++)
            {
                if (sessionsOldestFirst[i].TryGetValue(key, out double v) && !double.IsNaN(v) && !double.IsInfinity(v))
                    values.Add(v);
            }
            if (values.Count < 2 || double.IsNaN(current) || double.IsInfinity(current))
                continue;

            double mean = values.Average();
            double sd = Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
            if (sd <= 0)
                continue;
            double z = Math.Abs(current - mean) / sd;
            if (top.Length == 0 || z > sigma)
            {
                sigma = z;
                top = key;
            }
        }

        return top.Length == 0 ? none : new DriftScore(true, sigma, top, baselineCount);
    }

    /// <summary>Scores the sessions stored in the profile database.</summary>
    public static DriftScore Evaluate(ProfileReader reader) =>
        Score(reader.GetSessionFeatureMeans().Select(s => s.Means).ToList());
}
