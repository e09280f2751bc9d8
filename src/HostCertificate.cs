using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Makes the host's self-signed TLS server certificate for one DNS name and IP address. The PFX
/// (no password) is what Kestrel loads; the .cer beside it is for client PCs to trust. Its path is
/// recorded as MeltatraLedger:TlsPath in host-config.json, keeping the other keys there.
/// </summary>
internal static class HostCertificate
{
    public static void Create(string dataDir, string hostName, string ipAddress)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={hostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostName); names.AddIpAddress(IPAddress.Parse(ipAddress));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        var pfx = Path.Combine(dataDir, "host-tls.pfx"); var cer = Path.Combine(dataDir, "host-tls.cer");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
        File.WriteAllBytes(cer, certificate.Export(X509ContentType.Cert));
        var configPath = Path.Combine(dataDir, "host-config.json");
        var config = File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath)).AsObject() : new JsonObject();
        if (config["MeltatraLedger"] is not JsonObject section) config["MeltatraLedger"] = section = new JsonObject();
        section["TlsPath"] = pfx;
        File.WriteAllText(configPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"已写入服务器证书：{pfx}");
        Console.WriteLine($"已写入客户端信任证书：{cer}");
        Console.WriteLine($"已在 {configPath} 记录 MeltatraLedger:TlsPath；下次启动在 18443 端口提供 HTTPS，本机 HTTP 在 18444 端口。");
    }
}
