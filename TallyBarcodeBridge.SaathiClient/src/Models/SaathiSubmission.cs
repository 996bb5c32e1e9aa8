/*
 * Holds one queued submission, built from a server JSON object by FromJson. FromJson uses the
 * defensive Json readers, so absent or mistyped fields fall back to defaults instead of throwing.
 */
using System.Text.Json;

namespace TallyBarcodeBridge.SaathiClient.Models;

/// <summary>
/// One outstanding (queued) document submission.
/// </summary>
public sealed class SaathiSubmission
{
    public string Id { get; init; } = "";
    public string Period { get; init; } = "";
    public string Kind { get; init; } = "other";
    public string Status { get; init; } = "queued";
    public string ReceivedAt { get; init; } = "";
    public string? Note { get; init; }
    public long? ByteSize { get; init; }
    public string? ContentType { get; init; }
    public string? ReviewedVoucherNo { get; init; }
    public string? ReviewedAt { get; init; }
    public string? PhotoUrl { get; init; }
    public string? UploaderName { get; init; }

    /// <summary>
    /// Fields with defaults get the same fallbacks as their initializers, "" or "other" or
    /// "queued". Optional fields stay null when they are missing or have the wrong kind.
    /// </summary>
    public static SaathiSubmission FromJson(JsonElement j) => new()
    {
        Id = j.StrOr("id", ""),
        Period = j.StrOr("period", ""),
        Kind = j.StrOr("kind", "other"),
        Status = j.StrOr("status", "queued"),
        ReceivedAt = j.StrOr("receivedAt", ""),
        Note = j.Str("note"),
        ByteSize = j.Long("byteSize"),
        ContentType = j.Str("contentType"),
        ReviewedVoucherNo = j.Str("reviewedVoucherNo"),
        ReviewedAt = j.Str("reviewedAt"),
        PhotoUrl = j.Str("photoUrl"),
        UploaderName = j.Str("uploaderName"),
    };
}
