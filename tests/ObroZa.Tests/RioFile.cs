/*
 * Builds a rio zip on disk for tests that open content through the app, and returns its path. The
 * entries are a fixed password, a patterned video, an HTML page with its stylesheet, and JSON
 * metadata. Every entry is prepared in memory first, then streamed into a new archive one by one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObroZa.Client.Maui.Utils;

namespace ObroZa.Tests;

/// <summary>
/// Writes a rio container in the vault stand-in's plain format: a zip with the root data (the vault
/// password, encrypted as the app expects), the password's hash, the file tags and the files.
/// </summary>
public static class RioFile
{
    public const string Password = "vault-password-1";
    /// <summary>
    /// Each of the 5000 bytes is its index times 7 cut to a byte, so values wrap: for example,
    /// index 40 gives 280, which is stored as 24.
    /// </summary>
    public static readonly byte[] Video = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
    public const string Html = "<html><head><link href=\"css/site.css\" rel=\"stylesheet\"></head><body>Lesson one</body></html>";

    public static string Write(string folder, string mainFile = "video.mp4", int contentId = 7)
    {
        // With the defaults the name is content7-video.mp4.rio. ZipFile.Open in Create mode fails
        // if that file already exists, so each call needs a fresh folder or different arguments.
        var path = Path.Combine(folder, $"content{contentId}-{mainFile}.rio");
        var product = JsonSerializer.Serialize(new { Id = 1, ProductId = 3, Name = "Course" });
        var files = new Dictionary<string, byte[]>
        {
            ["video.mp4"] = Video,
            ["index.html"] = Encoding.UTF8.GetBytes(Html),
            ["css/site.css"] = Encoding.UTF8.GetBytes("body { color: black; }"),
            ["s3.json"] = Encoding.UTF8.GetBytes("{}"),
            ["setting.json"] = Encoding.UTF8.GetBytes(product),
            ["2410DEKfl0EKMl.json"] = Encoding.UTF8.GetBytes(product),
            ["stream.bin"] = Encoding.UTF8.GetBytes("stream-bytes"),
            [".rootdata"] = Encoding.UTF8.GetBytes(new BCCrypt().AESEncryption(Password, "1234567890101112", false)),
            [".password"] = Encoding.UTF8.GetBytes(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Password))).ToLowerInvariant()),
            [".tags.json"] = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["ContentXML"] = new Dictionary<string, object>
                {
                    ["0.ContentId"] = contentId, ["0.ContentName"] = "Lesson", ["0.Filename"] = mainFile,
                    ["0.ContentExtension"] = Path.GetExtension(mainFile), ["0.ContentKey"] = 11, ["0.DurationInSeconds"] = 600,
                    ["0.ProductId"] = 3, ["0.ProductCode"] = 303, ["0.ProductName"] = "Course"
                },
                ["s4.xml"] = new Dictionary<string, object> { ["s3Pointer"] = "stream.bin", ["0x300001"] = "k" }
            })
        };
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in files)
        {
            // Each entry stream is disposed before the next CreateEntry, because a zip in Create
            // mode writes its entries one after another. The archive closes when the method
            // returns, which finishes the file.
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(bytes);
        }
        return path;
    }
}
