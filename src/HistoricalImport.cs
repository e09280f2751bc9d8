/// <summary>
/// A request wraps a list of entries, each with a NonNullable NewBalance.
/// </summary>
internal record HistoricalEntry(
    string Name,
    string Phone,
    string OldCard,
    string NewCard,
    decimal NewBalance,
    string Note);

internal record HistoricalImportRequest(List<HistoricalEntry> Rows);
