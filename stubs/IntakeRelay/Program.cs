// Stand-in for the customer-form relay (replacement-form.example) and for the customer's phone; it
// is not the real relay. "serve" answers the ledger's GET /api/intake/{id} from the intakes stored
// in DIR; "make" does the phone's part: it builds the intake from a form and a JPEG photo, encrypts
// it, stores it in DIR for 30 minutes and prints the code that the staff scan.
//   dotnet IntakeRelay.dll serve DIR --urls http://127.0.0.1:18500
//   dotnet IntakeRelay.dll make DIR NAME PHONE OLDCARD PHOTO.jpg
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

if (args.Length == 6 && args[0] == "make")
{
    var intake = JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = 2, name = args[2], phone = args[3], oldCard = args[4], consent = "replacement-photo-v1",
        photo = new { method = "camera", mime = "image/jpeg", capturedAt = DateTimeOffset.UtcNow.ToString("O"), base64 = Convert.ToBase64String(File.ReadAllBytes(args[5])) }
    });
    var key = RandomNumberGenerator.GetBytes(32); var iv = RandomNumberGenerator.GetBytes(12);
    // The 16-byte GCM tag follows the ciphertext.
    var data = new byte[intake.Length + 16];
    using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, intake, data.AsSpan(0, intake.Length), data.AsSpan(intake.Length), "XNR-REPLACE-2"u8);
    var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    Directory.CreateDirectory(args[1]);
    File.WriteAllText(Path.Combine(args[1], id + ".json"), JsonSerializer.Serialize(new { iv = Convert.ToBase64String(iv), ciphertext = Convert.ToBase64String(data), expiresAt = DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeMilliseconds() }));
    Console.WriteLine($"XNR-REPLACE-2:{id}.{Base64Url.EncodeToString(key)}");
    return;
}
if (args.Length < 2 || args[0] != "serve")
{
    Console.Error.WriteLine("用法：serve DIR [--urls URL] | make DIR NAME PHONE OLDCARD PHOTO.jpg");
    Environment.ExitCode = 1;
    return;
}
var app = WebApplication.Create(args[2..]);
app.MapGet("/api/intake/{id}", (string id) =>
{
    var file = Path.Combine(args[1], id + ".json");
    if (!Regex.IsMatch(id, "^[a-f0-9]{64}$") || !File.Exists(file)) return Results.NotFound();
    var stored = File.ReadAllText(file);
    var expiresAt = JsonDocument.Parse(stored).RootElement.GetProperty("expiresAt").GetInt64();
    return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= expiresAt ? Results.StatusCode(410) : Results.Text(stored, "application/json");
});
app.Run();
