/// <summary>
/// Immutable record pairing a MIME type string with Base64-encoded content.
/// </summary>
internal record OcrRequest(string Mime, string Base64);
