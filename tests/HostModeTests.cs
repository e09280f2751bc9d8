/*
 * Starts the ledger service as a child process through Service and, where it matters, calls it
 * from this machine's own non-loopback IPv4 address, so the service sees a network client rather
 * than a local one. The tests cover the owner-reset mode refusing the run, --init-host writing a
 * certificate that an HTTPS client can check against the written .cer by host name and address,
 * and the listener refusing plain HTTP from the network, wrong bootstrap tokens and requests from
 * foreign origins.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using static System.Net.HttpStatusCode;

/// <summary>The maintenance modes and the listeners that other PCs reach.</summary>
public class HostModeTests
{
    /// <summary>This machine's own address on its network, so the service sees a non-loopback client.</summary>
    static IPAddress NetworkAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).First(a => a.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// No backup folder is set here, and the last test depends on that to see the daily backup's
    /// failure reported in health.
    /// </summary>
    static Dictionary<string, string> Env(string data) => new() { ["MELTATRA_LEDGER_DATA"] = data, ["MELTATRA_LEDGER_BOOTSTRAP_TOKEN"] = "host-token" };

    [Fact]
    public void Reset_empty_owner_is_refused_unless_an_elevated_windows_administrator()
    {
        // Runs as a one-off command that exits; the test expects exit code 1 and the refusal text
        // in the combined output.
        var (exitCode, output) = Service.Run("MeltatraLedger", Env(Service.TempDir()), "--reset-empty-owner");
        Assert.Equal(1, exitCode);
        Assert.Contains("elevated Windows administrator", output);
    }

    [Fact]
    public async Task Init_host_serves_https_with_the_written_certificate()
    {
        var data = Service.TempDir(); var address = NetworkAddress();
        Assert.Equal(0, Service.Run("MeltatraLedger", Env(data), "--init-host", "ledger-host", address.ToString()).ExitCode);
        var trusted = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(data, "host-tls.cer"));
        // The constructor polls health over loopback HTTP on 18444, the port the init message
        // names; the HTTPS listener on 18443 comes from the TlsPath that --init-host recorded in
        // host-config.json.
        using var ledger = new Service("MeltatraLedger", Env(data), 18444, "127.0.0.1", []);
        using var https = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            {
                // Only the written .cer is trusted as a root and revocation is not checked, so the
                // certificate never has to be installed into a machine store.
                using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck, CustomTrustStore = { trusted } } };
                // Failing on a name mismatch while connecting by IP address shows that the
                // certificate's IP subject alternative name is in place.
                return (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && chain.Build(certificate);
            }
        }) { BaseAddress = new Uri($"https://{address}:18443") };
        Assert.Equal(OK, (await https.GetAsync("/api/health")).StatusCode);
        // Bootstrap stays local even over HTTPS.
        Assert.Equal(Forbidden, (await https.PostAsJsonAsync("/api/bootstrap", new { token = "host-token", card = "1000000001", name = "店主", pin = "123456" })).StatusCode);
    }

    [Fact]
    public async Task Refuses_plain_http_from_the_network_and_writes_from_other_origins()
    {
        var address = NetworkAddress(); var port = Service.FreePort();
        using var ledger = new Service("MeltatraLedger", Env(Service.TempDir()), port, "0.0.0.0", []);
        using var http = new HttpClient();
        // The same health endpoint that answers over loopback is Forbidden over plain HTTP from
        // the network address.
        Assert.Equal(Forbidden, (await http.GetAsync($"http://{address}:{port}/api/health")).StatusCode);
        var bootstrap = new { token = "wrong-token", card = "1000000001", name = "店主", pin = "123456" };
        // Over loopback the wrong token reaches the token check and gets Unauthorized, so the
        // Forbidden on the next request comes from the Origin header alone.
        Assert.Equal(Unauthorized, (await http.PostAsJsonAsync($"{ledger.Url}/api/bootstrap", bootstrap)).StatusCode);
        using var foreign = new HttpRequestMessage(HttpMethod.Post, $"{ledger.Url}/api/bootstrap") { Content = JsonContent.Create(bootstrap), Headers = { { "Origin", "https://elsewhere.example" } } };
        Assert.Equal(Forbidden, (await http.SendAsync(foreign)).StatusCode);
        // Without a backup folder the daily backup's failure shows in health, to loopback callers.
        var health = await http.GetFromJsonAsync<Dictionary<string, object>>($"{ledger.Url}/api/health");
        // The text is the error recorded when no backup folder is configured, which follows from
        // Env above.
        Assert.Equal("未配置异机备份目录", health["backupError"]?.ToString());
    }
}
