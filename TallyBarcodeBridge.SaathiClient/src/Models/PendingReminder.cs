/*
 * Holds one queued reminder for display and builds it from a JSON element by reading fixed
 * property names, with fallbacks for the id, kind and message.
 */
using System.Text.Json;

namespace TallyBarcodeBridge.SaathiClient.Models;

/// <summary>
/// A queued reminder with just the fields the Reminders card needs to render.
/// </summary>
public sealed class PendingReminder
{
    public long Id { get; init; }
    public string Kind { get; init; } = "custom";
    public string Message { get; init; } = "";
    public string? OwnerName { get; init; }
    public string? FlaggedAt { get; init; }
    public string? FlaggedBy { get; init; }
    public string? DeliveredAt { get; init; }

    /// <summary>
    /// Some wire names differ from the property names: reminderKind feeds Kind and messageTemplate
    /// feeds Message. A null id read becomes 0.
    /// </summary>
    public static PendingReminder FromJson(JsonElement j) => new()
    {
        Id = j.Long("id") ?? 0,
        Kind = j.StrOr("reminderKind", "custom"),
        Message = j.StrOr("messageTemplate", ""),
        OwnerName = j.Str("ownerName"),
        FlaggedAt = j.Str("flaggedAt"),
        FlaggedBy = j.Str("flaggedBy"),
        DeliveredAt = j.Str("deliveredAt"),
    };
}
