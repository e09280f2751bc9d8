/*
 * Checks an OCR request, writes the image to a uniquely named file in the data folder, runs the
 * configured OCR executable on it and returns its trimmed standard output. The checks run in
 * order: the executable path, the MIME type, then Base64 text that Skia can open as an image. Bad
 * input raises ArgumentException, a run over 60 seconds raises TimeoutException, and a missing
 * path or a non-zero exit raises InvalidOperationException carrying the trimmed standard error.
 * The temporary file is deleted in finally.
 */
using System.Diagnostics;
using SkiaSharp;

/// <summary>
/// Reads a paper record's image with the local Tesseract executable. The image is written to a
/// temporary file in the data folder, so customer data stays there, and deleted afterwards.
/// </summary>
internal static class LocalOcr
{
    public static async Task<string> Run(string dataDir, string ocrPath, OcrRequest input)
    {
        if (string.IsNullOrWhiteSpace(ocrPath)) throw new InvalidOperationException("未配置本机 Tesseract 识别程序");
        if (input.Mime is not ("image/jpeg" or "image/png")) throw new ArgumentException("仅支持 JPEG 或 PNG 图片");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(input.Base64 ?? ""); } catch (FormatException) { throw new ArgumentException("图片无法读取"); }
        // SKCodec.Create returns null for bytes it cannot recognise as an image, so undecodable
        // data is refused before anything is written to disk.
        using (var data = SKData.CreateCopy(bytes)) using (var codec = SKCodec.Create(data)) if (codec is null) throw new ArgumentException("图片无法读取");
        var file = Path.Combine(dataDir, $"ocr-{Guid.NewGuid():N}{(input.Mime == "image/png" ? ".png" : ".jpg")}");
        await File.WriteAllBytesAsync(file, bytes);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(ocrPath) { ArgumentList = { file, "stdout", "-l", "chi_sim+eng" }, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are read concurrently before waiting, so a full pipe on either one
            // cannot stop the child from exiting.
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { process.Kill(true); throw new TimeoutException("本机识别超时"); }
            if (process.ExitCode != 0) throw new InvalidOperationException("本机识别失败：" + (await error).Trim());
            return (await output).Trim();
        }
        finally { File.Delete(file); }
    }
}
