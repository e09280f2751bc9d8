/*
 * Fetches an encrypted customer intake from a relay using the id part of a scanned code, and
 * decrypts it with AES-GCM using the key part of that code. It then validates the customer fields
 * and the camera photo, re-encodes the photo as JPEG and stages the result in memory under that
 * id. Resolve runs this whole path, and Get later returns a staged entry by id. Resolve, Get and
 * the one-minute timer share the staged dictionary under gate, and each drops expired entries
 * before using it. At most two Resolve calls fetch and decrypt at once.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SkiaSharp;

internal sealed class CustomerPhotos : IDisposable {
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient http;
    private readonly string relay;
    private readonly Timer cleanup;
    private readonly Dictionary<string, StagedPhoto> staged = [];
    /// <summary>
    /// Limits concurrent relay fetches and decryptions to two; each acquire in Resolve is released
    /// in its outer finally.
    /// </summary>
    private readonly SemaphoreSlim fetchGate = new(2);
    private readonly object gate = new();

    public CustomerPhotos(HttpClient? client, string relay) {
        this.relay = relay.TrimEnd('/');
        // A client built here does not follow redirects, so each request reaches only the relay
        // URL, and it gives up after 12 seconds.
        http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
        cleanup = new Timer(_ => { lock (gate) Purge(); }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public async Task<StagedPhoto> Resolve(string code, CancellationToken cancellation = default) {
        // Group 1 is a 64-character hex id sent to the relay; group 2 is 43 base64url characters
        // holding the key, which never leaves this method.
        Match match = Regex.Match(code ?? "", @"^XNR-REPLACE-2:([a-f0-9]{64})\.([A-Za-z0-9_-]{43})$");
        if (!match.Success) throw new ArgumentException("资料码格式无效，请重新扫码。");
        await fetchGate.WaitAsync(cancellation);
        try {
            using HttpResponseMessage response = await http.GetAsync(relay + "/api/intake/" + match.Groups[1].Value, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (response.StatusCode == HttpStatusCode.Gone) throw new ArgumentException("资料码已过期，请顾客重新填写、拍摄。");
        if (!response.IsSuccessStatusCode) throw new ArgumentException("照片中转暂不可用，请稍后重新扫码；未登记补卡。");
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
        using MemoryStream buffer = new();
        byte[] chunk = new byte[8192]; int read;
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0) {
            // Checks the size before each write, so a body over 330,000 bytes is rejected without
            // buffering it whole.
            if (buffer.Length + read > 330_000) throw new ArgumentException("加密资料过大。");
            buffer.Write(chunk, 0, read);
        }
        EncryptedIntake encrypted = JsonSerializer.Deserialize<EncryptedIntake>(buffer.ToArray(), Json) ?? throw new ArgumentException("资料回执无效。");
        DateTimeOffset expires = DateTimeOffset.FromUnixTimeMilliseconds(encrypted.ExpiresAt);
        // Accepts an expiry only between now and 31 minutes ahead, which also bounds how long the
        // entry stays staged.
        if (expires <= DateTimeOffset.UtcNow || expires > DateTimeOffset.UtcNow.AddMinutes(31)) throw new ArgumentException("资料码已过期或有效期无效。");

        // Restores standard base64 and its padding: 43 characters plus "=" make 44, which decode
        // to 32 bytes, an AES-256 key.
        byte[] key = Convert.FromBase64String(match.Groups[2].Value.Replace('-', '+').Replace('_', '/') + "=");
        byte[] iv = Convert.FromBase64String(encrypted.Iv), data = Convert.FromBase64String(encrypted.Ciphertext);
        // The ciphertext ends with the 16-byte tag, so 17 bytes is the minimum that leaves one
        // byte of plaintext.
        if (iv.Length != 12 || data.Length is < 17 or > 244_000) throw new ArgumentException("加密资料无效。");
        byte[] plain = new byte[data.Length - 16];
        try {
            // A failed tag check throws, so altered data is never deserialized; the associated
            // data ties the ciphertext to the code prefix.
            using (AesGcm aes = new(key, 16)) aes.Decrypt(iv, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain, Encoding.ASCII.GetBytes("XNR-REPLACE-2"));
            CustomerIntake intake = JsonSerializer.Deserialize<CustomerIntake>(plain, Json) ?? throw new ArgumentException("补卡资料无效。");
            if (intake.Schema != 2 || intake.Consent != "replacement-photo-v1" || string.IsNullOrWhiteSpace(intake.Name) || intake.Name.Length > 80 ||
                string.IsNullOrWhiteSpace(intake.Phone) || intake.Phone.Length > 30 || !Regex.IsMatch(intake.OldCard ?? "", "^[0-9]{10}$") || intake.OldCard == "0000000000") throw new ArgumentException("补卡资料不完整。");
            CapturedPhoto? photo = intake.Photo;
            if (photo is null || photo.Method != "camera" || photo.Mime != "image/jpeg" || !DateTimeOffset.TryParse(photo.CapturedAt, out DateTimeOffset taken) ||
                taken < DateTimeOffset.UtcNow.AddMinutes(-31) || taken > DateTimeOffset.UtcNow.AddMinutes(2) || photo.Base64.Length > 240_000)
                throw new ArgumentException("现场照片信息无效，请重新拍摄。");
            byte[] photoBytes = Convert.FromBase64String(photo.Base64);
            using SKData photoData = SKData.CreateCopy(photoBytes);
            using SKCodec? codec = SKCodec.Create(photoData);
            // For example, a 1024x768 photo passes, while 200x300 fails because its shorter side
            // is under 240.
            if (photoBytes.Length > 180_000 || codec is null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg || Math.Min(codec.Info.Width, codec.Info.Height) < 240 || Math.Max(codec.Info.Width, codec.Info.Height) > 1024)
                throw new ArgumentException("照片须为清晰的现场 JPEG 照片。");
            using SKBitmap bitmap = new(codec.Info);
            // Decoding to pixels and re-encoding at quality 82 means only decoded pixels reach the
            // staged JPEG.
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new ArgumentException("照片无法读取，请重新拍摄。");
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData normalized = image.Encode(SKEncodedImageFormat.Jpeg, 82);
            byte[] jpeg = normalized.ToArray();
            if (jpeg.Length > 250_000) throw new ArgumentException("照片过大，请重新拍摄。");
            StagedPhoto result = new(match.Groups[1].Value, expires, intake.Name.Trim(), intake.Phone.Trim(), intake.OldCard, taken.ToUniversalTime().ToString("O"), jpeg);
            // Resolving the same code again replaces its entry, and such a replacement is not
            // refused at the 128-entry cap.
            lock (gate) { Purge(); if (!staged.ContainsKey(result.Id) && staged.Count >= 128) throw new ArgumentException("待登记照片过多，请先完成当前登记。"); staged[result.Id] = result; }
            return result;
        } finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
        } finally { fetchGate.Release(); }
    }
    public StagedPhoto Get(string id) {
        lock (gate) { Purge(); if (!staged.TryGetValue(id, out StagedPhoto? photo)) throw new ArgumentException("现场照片已过期或主机已重启，请重新扫描顾客资料码。"); return photo; }
    }
    /// <summary>
    /// Copies the keys to an array first, because removing entries while enumerating the dictionary
    /// would throw; callers hold gate.
    /// </summary>
    private void Purge() { foreach (string id in staged.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) staged.Remove(id); }
    public void Dispose() { cleanup.Dispose(); http.Dispose(); fetchGate.Dispose(); lock (gate) staged.Clear(); }
}
