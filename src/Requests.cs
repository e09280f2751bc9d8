/*
 * Immutable positional records carry card, name, PIN and case fields for incoming requests, with
 * CS1591 (missing XML documentation) warnings turned off.
 */
#pragma warning disable CS1591

internal record BootstrapRequest(string Token, string Card, string Name, string Pin);
internal record ResetOwnerRequest(string Card, string Name, string Pin);
internal record LoginRequest(string Card, string Pin);
internal record AddAdminRequest(string Card, string Name, string Pin);
/// <summary>
/// Source and IntakeId default to null, so callers may leave them out.
/// </summary>
internal record CreateCaseRequest(string Name, string Phone, string OldCard, string Note, string? Source = null, string? IntakeId = null);
internal record CompleteCaseRequest(string NewCard, decimal NewBalance, bool SourceSystemVerified, string ExpectedUpdated, string? OperatorName = null);
internal record CorrectCaseRequest(string Field, string Value, string Reason, string ExpectedUpdated);
