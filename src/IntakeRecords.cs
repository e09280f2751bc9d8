/// <summary>
/// Records for customer intake data: a code request, the intake with an optional photo, an
/// encrypted payload with expiry, and a staged photo holding JPEG bytes.
/// </summary>
internal record ResolveIntakeRequest(string? Code);
internal record CapturedPhoto(string? Method, string? Mime, string? CapturedAt, string? Base64);
internal record CustomerIntake(int Schema, string? Name, string? Phone, string? OldCard, string? Consent, CapturedPhoto? Photo);
internal record EncryptedIntake(string Iv, string Ciphertext, long ExpiresAt);
internal record StagedPhoto(string Id, DateTimeOffset Expires, string? Name, string? Phone, string? OldCard, string? CapturedAt, byte[] Jpeg)
{
    /// <summary>
    /// The mime is always reported as image/jpeg, and the bytes are re-encoded to base64 on every
    /// call.
    /// </summary>
    public object Preview() => new { id = Id, name = Name, phone = Phone, oldCard = OldCard, photo = new { mime = "image/jpeg", base64 = Convert.ToBase64String(Jpeg), capturedAt = CapturedAt } };
}
