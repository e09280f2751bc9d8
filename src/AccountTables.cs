/// <summary>
/// Immutable positional records with value equality hold an admin's identity and a flat case row.
/// </summary>
internal record Admin(long Id, string Name, string Role);

/// <summary>
/// NewBalance may be null, and PhotoCapturedAt is null unless given.
/// </summary>
internal record CaseRow(
    long Id,
    string Created,
    string Updated,
    string Status,
    string Name,
    string Phone,
    string OldCard,
    string NewCard,
    decimal? NewBalance,
    string Source,
    string Note,
    string OperatorName,
    string? PhotoCapturedAt = null);
