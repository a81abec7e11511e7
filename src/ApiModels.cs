/*
 * Two exception types for a plan limit and an out-of-date app, plus immutable records for folders,
 * library items, upload tickets, reserved and share links, directory users and groups. Records
 * compare by value, so two instances with equal members count as equal.
 */
namespace CalleVio.Win;

internal sealed class PlanLimitException : Exception
{
    public PlanLimitException(string message) : base(message) { }
}

internal sealed class UpdateRequiredException : Exception
{
    /// <summary>
    /// Takes no arguments, so every instance carries the same localized message.
    /// </summary>
    public UpdateRequiredException() : base(Loc.T("This version of CalleVio is out of date. Install the update to keep sharing.")) { }
}

internal sealed record VideoFolder(int Id, string Name, int SortOrder, int ItemCount);

/// <summary>
/// Only Slug through Url must be given; every later member defaults to null, false or 0 when left
/// out.
/// </summary>
internal sealed record LibraryItem(
    string Slug,
    string Title,
    string ItemType,
    long SizeBytes,
    DateTime CreatedAt,
    string Url,
    string? ThumbUrl = null,
    string? MediaUrl = null,
    DateTime? ExpiresAt = null,
    DateTime? RevokedAt = null,
    bool HasPassword = false,
    int? VideoId = null,
    int AssignmentCount = 0,
    string? Keywords = null,
    int? DurationSeconds = null,
    int? FolderId = null)
{
    /// <summary>
    /// Ordinal, case-sensitive match: any other ItemType value, including "Video", counts as not a
    /// video.
    /// </summary>
    public bool IsVideo => ItemType == "video";
}

internal sealed record UploadTicket(string UploadUrl, string BlobName);

/// <summary>
/// Holds both a public Url and an UploadUrl with a BlobName.
/// </summary>
internal sealed record ReservedLink(string Slug, string Url, string BlobName, string UploadUrl);

internal sealed record ShareLink(string Slug, string Url, int? VideoId, int AssignmentCount);

internal sealed record DirectoryUser(Guid Id, string DisplayName, string Email);

internal sealed record VideoGroup(Guid Id, string Name, bool IsExclusionList);
