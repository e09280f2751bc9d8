using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SkiaSharp;
using static System.Net.HttpStatusCode;

/// <summary>
/// One ledger service with its owner logged in, a backup folder, Tesseract and the relay stand-in.
/// </summary>
public sealed class LedgerFixture : IDisposable
{
    /// <summary>
    /// Token must equal the bootstrap token variable; Passphrase encrypts backups and must be given
    /// again to restore them.
    /// </summary>
    public const string Token = "bootstrap-token-for-tests", Passphrase = "backup passphrase for the tests";
    /// <summary>
    /// The root temp folder holding every data folder, the backup folder, the relay store and the
    /// intake images.
    /// </summary>
    public readonly string Dir = Service.TempDir();
    public readonly Service Relay, Ledger;
    public readonly HttpClient Owner;

    public LedgerFixture()
    {
        // The backup folder is created before the ledger starts.
        Directory.CreateDirectory(Path.Combine(Dir, "backup"));
        // The relay starts first because Env reads Relay.Url.
        Relay = new Service("IntakeRelay", [], "serve", Path.Combine(Dir, "relay"));
        Ledger = new Service("MeltatraLedger", Env("data"));
        Owner = Client();
        // A constructor cannot await, so .Result blocks; EnsureSuccessStatusCode fails the whole
        // fixture at once if bootstrap or login fails.
        Owner.PostAsJsonAsync("/api/bootstrap", new { token = Token, card = "1000000001", name = "店主", pin = "123456" }).Result.EnsureSuccessStatusCode();
        // The session from this login is kept by the client's default handler, so Owner stays
        // authenticated for every test.
        Owner.PostAsJsonAsync("/api/login", new { card = "1000000001", pin = "123456" }).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Each name gives a separate data folder under Dir that shares the backup folder, passphrase,
    /// OCR program and relay, so a restore can start a fresh ledger beside the shared one.
    /// </summary>
    public Dictionary<string, string> Env(string data) => new()
    {
        ["MELTATRA_LEDGER_DATA"] = Path.Combine(Dir, data),
        ["MELTATRA_LEDGER_BOOTSTRAP_TOKEN"] = Token,
        ["MELTATRA_LEDGER_BACKUP_DIR"] = Path.Combine(Dir, "backup"),
        ["MELTATRA_LEDGER_BACKUP_PASSPHRASE"] = Passphrase,
        ["MELTATRA_LEDGER_TESSERACT"] = "tesseract",
        ["MELTATRA_LEDGER_INTAKE_RELAY"] = Relay.Url,
    };

    /// <summary>
    /// Every call builds a new client with its own session, so it is not logged in until it posts
    /// to /api/login.
    /// </summary>
    public HttpClient Client(Service service = null) => new() { BaseAddress = new Uri((service ?? Ledger).Url) };

    public void Dispose() { Ledger.Dispose(); Relay.Dispose(); }
}

public class LedgerTests(LedgerFixture fixture) : IClassFixture<LedgerFixture>
{
    readonly HttpClient owner = fixture.Owner;

    /// <summary>
    /// Awaits the response and reads the body as text before asserting, so a wrong status shows the
    /// body in the failure message; an empty body yields default (ValueKind Undefined), and Clone
    /// keeps the element usable once the parsed document is gone.
    /// </summary>
    static async Task<JsonElement> Send(Task<HttpResponseMessage> request, HttpStatusCode expected = OK)
    {
        using var response = await request;
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{response.StatusCode}: {text}");
        return text == "" ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
    static Task<JsonElement> Post(HttpClient client, string path, object body, HttpStatusCode expected = OK) => Send(client.PostAsJsonAsync(path, body), expected);
    static Task<JsonElement> Get(HttpClient client, string path, HttpStatusCode expected = OK) => Send(client.GetAsync(path), expected);
    /// <summary>
    /// Phone and note are fixed; oldCard must differ between tests, since a second pending case for
    /// the same old card is refused.
    /// </summary>
    Task<JsonElement> NewCase(string oldCard, string name = "赵六") => Post(owner, "/api/cases", new { name, phone = "13800000000", oldCard, note = "丢失" });
    static string Message(JsonElement answer) => answer.GetProperty("message").GetString();

    [Fact]
    public async Task Health_reports_the_configured_ledger()
    {
        // A fresh client with no login, so health is read without a session.
        var health = await Get(fixture.Client(), "/api/health");
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.True(health.GetProperty("configured").GetBoolean());
    }

    [Fact]
    public async Task Bootstrap_refuses_a_wrong_token_and_a_second_owner()
    {
        var client = fixture.Client();
        // The wrong token is Unauthorized; the right token then fails with BadRequest only because
        // an owner already exists.
        await Post(client, "/api/bootstrap", new { token = "wrong-token", card = "1000000009", name = "他人", pin = "999999" }, Unauthorized);
        Assert.Equal("已有管理员", Message(await Post(client, "/api/bootstrap", new { token = LedgerFixture.Token, card = "1000000009", name = "他人", pin = "999999" }, BadRequest)));
    }

    [Fact]
    public async Task Login_shows_who_is_in_until_logout()
    {
        var client = fixture.Client();
        await Get(client, "/api/me", Unauthorized);
        await Post(client, "/api/login", new { card = "1000000001", pin = "123456" });
        Assert.Equal("owner", (await Get(client, "/api/me")).GetProperty("role").GetString());
        await Post(client, "/api/logout", new { });
        await Get(client, "/api/me", Unauthorized);
    }

    [Fact]
    public async Task Five_wrong_pins_lock_the_card()
    {
        await Post(owner, "/api/admins", new { card = "1000000004", name = "锁定", pin = "444444" });
        var client = fixture.Client();
        // Five wrong PINs in a row from a fresh client, leaving the owner's session untouched.
        for (var i = 0; i < 5; i++) await Post(client, "/api/login", new { card = "1000000004", pin = "000000" }, Unauthorized);
        // The correct PIN is still refused after the fifth failure, which is what shows the card
        // is locked.
        await Post(client, "/api/login", new { card = "1000000004", pin = "444444" }, Unauthorized);
    }

    [Fact]
    public async Task Owner_adds_an_admin_who_may_not_add_admins()
    {
        await Post(owner, "/api/admins", new { card = "1000000002", name = "店员", pin = "222222" });
        var clerk = fixture.Client();
        Assert.Equal("admin", (await Post(clerk, "/api/login", new { card = "1000000002", pin = "222222" })).GetProperty("role").GetString());
        // Forbidden rather than Unauthorized: the clerk is logged in but has the admin role, not
        // owner.
        await Post(clerk, "/api/admins", new { card = "1000000003", name = "再加", pin = "333333" }, Forbidden);
    }

    [Fact]
    public async Task Case_by_hand_is_found_and_opened_and_not_registered_twice()
    {
        var created = await NewCase("2000000101");
        // Same old card while the first case is pending, so registration is refused.
        Assert.Contains("已有待完成记录", Message(await Post(owner, "/api/cases", new { name = "赵六", phone = "13800000000", oldCard = "2000000101", note = "" }, BadRequest)));
        // The first 10 characters of the ISO timestamp are its date part, used as both from and to
        // so the filter covers the case's own day.
        var day = created.GetProperty("created").GetString()[..10];
        var found = await Get(owner, $"/api/cases?q=2000000101&status=pending&from={day}&to={day}");
        Assert.Equal(created.GetProperty("id").GetInt64(), found.EnumerateArray().Single().GetProperty("id").GetInt64());
        // The case is still pending, so a search limited to complete cases finds nothing.
        Assert.Empty((await Get(owner, "/api/cases?q=2000000101&status=complete")).EnumerateArray());
        Assert.Equal("赵六", (await Get(owner, $"/api/cases/{created.GetProperty("id")}")).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Complete_needs_verification_and_the_current_version()
    {
        var created = await NewCase("2000000201");
        var path = $"/api/cases/{created.GetProperty("id")}/complete";
        // Builds the completion request; only verification and the expected version vary between
        // calls.
        object Body(bool verified, string updated) => new { newCard = "3000000201", newBalance = 12.5m, sourceSystemVerified = verified, expectedUpdated = updated, operatorName = "李四" };
        // With the current version but sourceSystemVerified false, completion is refused.
        await Post(owner, path, Body(false, created.GetProperty("updated").GetString()), BadRequest);
        // A stale expectedUpdated is refused with the modified-by-another-terminal message,
        // although the case is otherwise ready.
        Assert.Contains("已被其他终端修改", Message(await Post(owner, path, Body(true, "2000-01-01T00:00:00.0000000+00:00"), BadRequest)));
        // Verified and carrying the current version, so the case completes and returns its new
        // state.
        var done = await Post(owner, path, Body(true, created.GetProperty("updated").GetString()));
        Assert.Equal("complete", done.GetProperty("status").GetString());
        Assert.Equal(12.5m, done.GetProperty("newBalance").GetDecimal());
    }

    [Fact]
    public async Task Correction_needs_a_reason_and_shows_in_the_audit_trail()
    {
        var created = await NewCase("2000000301");
        var path = $"/api/cases/{created.GetProperty("id")}/correct";
        // A one-character reason is refused, and the phone stays unchanged, so the next call still
        // uses the original expectedUpdated.
        await Post(owner, path, new { field = "phone", value = "13911112222", reason = "错", expectedUpdated = created.GetProperty("updated").GetString() }, BadRequest);
        var corrected = await Post(owner, path, new { field = "phone", value = "13911112222", reason = "顾客更正电话", expectedUpdated = created.GetProperty("updated").GetString() });
        Assert.Equal("13911112222", corrected.GetProperty("phone").GetString());
        var audit = await Get(owner, $"/api/cases/{created.GetProperty("id")}/audit");
        // The trail lists actions in order: the creation, then the correction.
        Assert.Equal(["create", "correct"], audit.EnumerateArray().Select(a => a.GetProperty("action").GetString()));
        // Each audit detail is a JSON string; the correction's detail holds the reason under
        // Reason.
        Assert.Equal("顾客更正电话", JsonDocument.Parse(audit[1].GetProperty("detail").GetString()).RootElement.GetProperty("Reason").GetString());
    }

    [Fact]
    public async Task Export_is_csv_with_formulas_defused()
    {
        // A customer name that begins with "=" stands for a value a spreadsheet would run as a
        // formula.
        await NewCase("2000000401", "=HYPERLINK(1)");
        var bytes = await owner.GetByteArrayAsync("/api/export");
        // The export starts with the three-byte UTF-8 byte order mark.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        var text = Encoding.UTF8.GetString(bytes[3..]);
        Assert.StartsWith("id,created,status,name,phone,old_card,new_card,new_balance,source,operator_name\r\n", text);
        // Fields are quoted, and the name gets a leading apostrophe so it reads as text, not a
        // formula.
        Assert.Contains("\"'=HYPERLINK(1)\",\"13800000000\",\"2000000401\"", text);
    }

    [Fact]
    public async Task Backup_restores_on_a_new_machine_only_with_its_passphrase()
    {
        await NewCase("2000000501");
        // Backs up now instead of waiting for the daily run.
        await Post(owner, "/api/backup", new { });
        var status = await Get(owner, "/api/backup/status");
        Assert.True(status.GetProperty("configured").GetBoolean());
        // A successful backup leaves the recorded error null, and health reports the backup as
        // healthy.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("error").ValueKind);
        Assert.True((await Get(owner, "/api/health")).GetProperty("backupHealthy").GetBoolean());
        // Takes the file name that sorts last in the backup folder.
        var archive = Directory.GetFiles(Path.Combine(fixture.Dir, "backup")).Max();

        var wrong = fixture.Env("wrong");
        wrong["MELTATRA_LEDGER_BACKUP_PASSPHRASE"] = "not the backup passphrase";
        // Restoring with a different passphrase into its own data folder must fail and leave no
        // ledger.db there.
        Assert.NotEqual(0, Service.Run("MeltatraLedger", wrong, "--restore", archive).ExitCode);
        Assert.False(File.Exists(Path.Combine(fixture.Dir, "wrong", "ledger.db")));

        // Restores into a separate folder with the right passphrase, then starts a second ledger
        // on it, where the owner card from the backup can log in.
        Assert.Equal(0, Service.Run("MeltatraLedger", fixture.Env("restored"), "--restore", archive).ExitCode);
        using var restored = new Service("MeltatraLedger", fixture.Env("restored"));
        var client = fixture.Client(restored);
        await Post(client, "/api/login", new { card = "1000000001", pin = "123456" });
        // The case made before the backup is present in the restored data.
        Assert.Single((await Get(client, "/api/cases?q=2000000501")).EnumerateArray());
    }

    [Fact]
    public async Task Ocr_reads_a_paper_record_image()
    {
        using var surface = SKSurface.Create(new SKImageInfo(900, 200));
        surface.Canvas.Clear(SKColors.White);
        using var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 64);
        // Draws a phone number in black on a white canvas, so the OCR result can be checked for
        // that exact digit string.
        surface.Canvas.DrawText("13812345678", 40, 120, font, new SKPaint { Color = SKColors.Black });
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        var read = await Post(owner, "/api/ocr", new { mime = "image/png", base64 = Convert.ToBase64String(png.ToArray()) });
        Assert.Contains("13812345678", read.GetProperty("text").GetString());
        // The same bytes labelled as GIF are refused on the MIME type alone.
        await Post(owner, "/api/ocr", new { mime = "image/gif", base64 = Convert.ToBase64String(png.ToArray()) }, BadRequest);
    }

    [Fact]
    public async Task Historical_record_is_verified_only_against_its_own_values()
    {
        // The import returns an array of created records; this takes the first.
        var imported = (await Post(owner, "/api/historical", new { rows = new[] { new { name = "钱七", phone = "13900000000", oldCard = "2000000601", newCard = "3000000601", newBalance = 8.8m, note = "纸本" } } }))[0];
        Assert.Equal("historical_unverified", imported.GetProperty("source").GetString());
        var id = imported.GetProperty("id"); var updated = imported.GetProperty("updated").GetString();
        // Ordinary completion is refused for an imported historical record, even with matching
        // values.
        await Post(owner, $"/api/cases/{id}/complete", new { newCard = "3000000601", newBalance = 8.8m, sourceSystemVerified = true, expectedUpdated = updated, operatorName = "李四" }, BadRequest);
        // A balance of 9 against the imported 8.8 is refused with a mismatch message.
        Assert.Contains("不一致", Message(await Post(owner, $"/api/cases/{id}/verify-historical", new { newCard = "3000000601", newBalance = 9m, sourceSystemVerified = true, expectedUpdated = updated }, BadRequest)));
        // Values equal to the imported ones verify the record, which also marks it complete.
        var verified = await Post(owner, $"/api/cases/{id}/verify-historical", new { newCard = "3000000601", newBalance = 8.8m, sourceSystemVerified = true, expectedUpdated = updated });
        Assert.Equal("historical_verified", verified.GetProperty("source").GetString());
        Assert.Equal("complete", verified.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Embedded_api_serves_the_saas_page_with_a_bearer_token()
    {
        var client = fixture.Client();
        client.DefaultRequestHeaders.Add("Origin", "https://saas.norrevan.cn");
        // A CORS preflight from the allowed origin gets 204 and an Access-Control-Allow-Origin
        // header echoing that origin.
        using var preflight = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/embedded/cases") { Headers = { { "Access-Control-Request-Method", "POST" } } });
        Assert.Equal(NoContent, preflight.StatusCode);
        Assert.Equal("https://saas.norrevan.cn", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // The embedded login returns a token in its body.
        var token = (await Post(client, "/api/embedded/login", new { card = "1000000001", pin = "123456" })).GetProperty("token").GetString();
        // Even after that login on this same client, the embedded list refuses a request without
        // the bearer header.
        await Get(client, "/api/embedded/cases", Unauthorized);
        client.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var created = await Post(client, "/api/embedded/cases", new { name = "周九", phone = "13600000000", oldCard = "2000000801", note = "" });
        Assert.Single((await Get(client, "/api/embedded/cases?q=2000000801")).EnumerateArray());
        // The case made through the embedded API starts its audit trail with create.
        Assert.Equal("create", (await Get(client, $"/api/embedded/cases/{created.GetProperty("id")}/audit"))[0].GetProperty("action").GetString());
    }

    /// <summary>The customer's phone: a camera JPEG and the relay stand-in's make command.</summary>
    string IntakeCode(string name, string phone, string oldCard)
    {
        // Stands in for a phone camera shot: a plain-coloured JPEG written under Dir and passed to
        // the relay's make command with the customer's details.
        using var surface = SKSurface.Create(new SKImageInfo(320, 240));
        surface.Canvas.Clear(SKColors.SteelBlue);
        using var jpeg = surface.Snapshot().Encode(SKEncodedImageFormat.Jpeg, 80);
        var file = Path.Combine(fixture.Dir, oldCard + ".jpg");
        File.WriteAllBytes(file, jpeg.ToArray());
        var (exitCode, output) = Service.Run("IntakeRelay", [], "make", Path.Combine(fixture.Dir, "relay"), name, phone, oldCard, file);
        Assert.Equal(0, exitCode);
        // The relay prints the intake code on standard output; Trim drops the trailing newline.
        return output.Trim();
    }

    [Fact]
    public async Task Intake_code_registers_a_case_with_the_customers_photo()
    {
        // Resolving the code shows the customer's details and the intake id used to attach the
        // photo.
        var preview = await Post(owner, "/api/intake/resolve", new { code = IntakeCode("孙八", "13700000000", "2000000701") });
        Assert.Equal("孙八", preview.GetProperty("name").GetString());
        // Passing intakeId links the customer's photo to the new case, so photoCapturedAt is set.
        var created = await Post(owner, "/api/cases", new { name = "孙八", phone = "13700000000", oldCard = "2000000701", note = "", intakeId = preview.GetProperty("id").GetString() });
        Assert.NotNull(created.GetProperty("photoCapturedAt").GetString());
        var photo = await Get(owner, $"/api/cases/{created.GetProperty("id")}/photo");
        // The stored photo comes back as Base64 that decodes to an image.
        Assert.NotNull(SKBitmap.Decode(Convert.FromBase64String(photo.GetProperty("data").GetString())));
        var audit = await Get(owner, $"/api/cases/{created.GetProperty("id")}/audit");
        // The photo is recorded as retained before the case's create entry, and the GET above adds
        // a photo_view entry.
        Assert.Equal(["photo_retained", "create", "photo_view"], audit.EnumerateArray().Select(a => a.GetProperty("action").GetString()));
    }

    [Fact]
    public async Task Intake_refuses_expired_codes_wrong_keys_and_another_customer()
    {
        var expired = IntakeCode("孙八", "13700000000", "2000000702");
        // Characters 14 to 77 of the code, 64 in all, name the relay's stored intake file.
        var stored = Path.Combine(fixture.Dir, "relay", expired[14..78] + ".json");
        var intake = JsonNode.Parse(File.ReadAllText(stored));
        // Moves the stored expiry one second into the past, in Unix milliseconds, so the code has
        // expired.
        intake["expiresAt"] = DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeMilliseconds();
        File.WriteAllText(stored, intake.ToJsonString());
        await Post(owner, "/api/intake/resolve", new { code = expired }, BadRequest);

        var code = IntakeCode("孙八", "13700000000", "2000000703");
        // Keeps the new code's first 79 characters and takes the rest from the other code; the
        // spliced code must be refused.
        await Post(owner, "/api/intake/resolve", new { code = code[..79] + expired[79..] }, BadRequest);

        var preview = await Post(owner, "/api/intake/resolve", new { code });
        // The intake was made for another name, so a case with a different name is refused with a
        // mismatch.
        Assert.Contains("不一致", Message(await Post(owner, "/api/cases", new { name = "别人", phone = "13700000000", oldCard = "2000000703", note = "", intakeId = preview.GetProperty("id").GetString() }, BadRequest)));
    }
}
