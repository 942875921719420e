using System.Text.Json.Serialization;

namespace Cafeina.Sync;

/// Body for <c>POST /v1/delete</c>.
internal sealed record DeleteRequest(string UserKey, string DeletionSecret);

/// Body returned by <c>/v1/delete</c> — the number of sessions actually removed.
internal sealed record DeleteResponse(bool Ok, int Deleted);

/// Body returned by <c>/v1/watermarks</c> — the account's high-water mark.
internal sealed record WatermarkResponse([property: JsonPropertyName("max_client_session_id")] long MaxClientSessionId,
                                         [property: JsonPropertyName("count")] int Count);

/// Outcome of an account deletion.
internal readonly record struct DeleteResult(bool Ok, int Deleted, string? Error);
