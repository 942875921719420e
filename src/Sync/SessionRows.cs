namespace Cafeina.Sync;

/// <summary>
/// One focus window of the session: the app key, its category (the user's override when set,
/// else the published one) and the keystrokes typed in it.
/// </summary>
internal sealed record WindowRow(string AppKey, string Category, long Keystrokes);

/// <summary>
/// One app seen in the session's windows; Name is the process name only when the user shares
/// it (share_name = 1), else null. UserChosen is true when the category is the user's override.
/// </summary>
internal sealed record AppInfoRow(string AppKey, string Category, bool UserChosen, string? Name);

/// <summary>One approved window title of an app whose titles the user shares (share_title = 1).</summary>
internal sealed record TitleRow(string AppKey, string CapturedUtc, string Title);
