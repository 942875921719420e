namespace Cafeina.Sync;

/// <summary>
/// Keeping the count, sum and sum of squares lets mean and variance be derived later; for example
/// 2, 10, 52 give mean 5, variance 1.
/// </summary>
internal sealed record MotorFeatureRow(string Feature, long N, double SumV, double SumsqV,
    double? MinV, double? MaxV, string Hist);

internal sealed record BigramFlightRow(string K1, string K2, long N, double SumDd, double SumsqDd, string HistDd,
    double SumUd, double SumsqUd, string HistUd, long NUd);

internal sealed record TrigramRow(string K1, string K2, string K3, long N, double SumF1, double SumsqF1, string HistF1,
    double SumF2, double SumsqF2, string HistF2, double SumSpan, double SumsqSpan, string HistSpan);
