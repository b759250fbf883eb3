// Stand-in for callback.CBFSVault (not served here): a vault kept as a plain zip archive.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace callback.CBFSVault;

/// <summary>Error raised by the vault stand-in (missing vault/file/tag, inactive vault, wrong password, read-only).</summary>
public class CBFSVaultException : Exception
{
    public CBFSVaultException(string message) : base(message) { }
    public CBFSVaultException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Vault format: a zip archive. Entry ".rootdata" = root data (raw bytes); ".password" = lowercase hex
/// SHA-256 of the UTF-8 vault password (absent = no password); ".tags.json" = JSON object
/// {fileName: {tagName: number|string|bool|ISO date string}}; every other entry is a vault file stored
/// as is (no encryption), named by its vault path with PathSeparator mapped to '/' (leading separator dropped).
/// </summary>
public class Cbvault : IDisposable
{
    private const string RootDataEntry = ".rootdata", PasswordEntry = ".password", TagsEntry = ".tags.json";
    private readonly object _gate = new();
    private FileStream _file;
    private ZipArchive _zip;
    private byte[] _rootData = Array.Empty<byte>();
    private string _passwordHash;
    private Dictionary<string, Dictionary<string, JsonElement>> _tags = new();

    /// <summary>
    /// RuntimeLicense, UseAccessTime and VaultEncryption are stored but never read here, so no
    /// license is checked and no access times or encryption are applied as CBFS Vault would apply
    /// them.
    /// </summary>
    public string RuntimeLicense { get; set; }
    public string VaultFile { get; set; }
    public char PathSeparator { get; set; } = '\\';
    public bool UseAccessTime { get; set; }
    public bool ReadOnly { get; set; }
    public int VaultEncryption { get; set; }
    public string VaultPassword { get; set; }
    public bool Active { get; private set; }
    public bool IsCorrupted { get; private set; }

    /// <summary>Opens the existing vault file (throws if it is missing); the app only opens existing vaults.</summary>
    public void OpenVault(int openMode, int journalingMode)
    {
        // openMode and journalingMode are ignored here. In CBFS Vault they choose how the vault is
        // opened or created and how changes are journaled.
        lock (_gate)
        {
            CloseVault();
            if (string.IsNullOrEmpty(VaultFile)) throw new CBFSVaultException("VaultFile is not set.");
            if (!File.Exists(VaultFile)) throw new CBFSVaultException($"Vault file not found: {VaultFile}");
            try
            {
                OpenReader();
                _rootData = ReadEntry(RootDataEntry) ?? Array.Empty<byte>();
                var pw = ReadEntry(PasswordEntry);
                _passwordHash = pw == null ? null : Encoding.UTF8.GetString(pw).Trim().ToLowerInvariant();
                var tags = ReadEntry(TagsEntry);
                _tags = tags == null || tags.Length == 0 ? new()
                    : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(tags) ?? new();
                IsCorrupted = false;
                foreach (var entry in _zip.Entries)
                {
                    if (IsMeta(entry.FullName) || entry.FullName.EndsWith('/')) continue;
                    IsCorrupted |= !ReadsBackIntact(entry);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException)
            {
                CloseReader();
                throw new CBFSVaultException($"Vault file is not a valid vault: {ex.Message}", ex);
            }
            Active = true;
        }
    }

    public void CloseVault() { lock (_gate) { CloseReader(); Active = false; } }

    public Stream OpenRootData() { EnsureActive(); return new MemoryStream(_rootData, false); }

    public bool CheckVaultPassword(string password) =>
        _passwordHash == null || string.Equals(_passwordHash, Hash(password ?? string.Empty), StringComparison.OrdinalIgnoreCase);

    public Stream OpenFile(string fileName, int openMode, bool readEnabled, bool writeEnabled, string password) =>
        OpenFileEx(fileName, openMode, readEnabled, writeEnabled, true, false, 0, password, 0, 0, 0);

    /// <summary>openMode 0 = create/overwrite (contents stored when the stream is closed); otherwise open existing for reading.</summary>
    public Stream OpenFileEx(string fileName, int openMode, bool readEnabled, bool writeEnabled, bool readShare, bool writeShare,
        int encryption, string password, int compression, int compressionLevel, int pagesPerBlock)
    {
        // Only openMode 0 is told apart. The access, share, encryption, compression and password
        // arguments are ignored, and an existing file always opens as a read-only in-memory copy,
        // whereas CBFS Vault honours writeEnabled and a file's own password.
        EnsureUnlocked();
        var name = EntryName(fileName);
        if (openMode == 0)
        {
            if (ReadOnly) throw new CBFSVaultException("The vault is opened read-only.");
            return new CommitStream(data => Update(zip =>
            {
                zip.GetEntry(name)?.Delete();
                using var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                s.Write(data);
            }));
        }
        lock (_gate)
        {
            var bytes = IsMeta(name) ? null : ReadEntry(name);
            if (bytes == null) throw new CBFSVaultException($"File not found in vault: {fileName}", new FileNotFoundException(null, fileName));
            return new MemoryStream(bytes, 0, bytes.Length, false, true);
        }
    }

    public bool FileExists(string fileName)
    {
        EnsureActive();
        var name = EntryName(fileName);
        lock (_gate) return !IsMeta(name) && _zip.GetEntry(name) != null;
    }

    public void DeleteFile(string fileName)
    {
        EnsureUnlocked();
        if (ReadOnly) throw new CBFSVaultException("The vault is opened read-only.");
        var name = EntryName(fileName);
        if (!FileExists(fileName)) throw new CBFSVaultException($"File not found in vault: {fileName}");
        Update(zip =>
        {
            zip.GetEntry(name)?.Delete();
            foreach (var key in _tags.Keys.Where(k => EntryName(k) == name).ToList()) _tags.Remove(key);
            zip.GetEntry(TagsEntry)?.Delete();
            using var s = zip.CreateEntry(TagsEntry).Open();
            JsonSerializer.Serialize(s, _tags);
        });
    }

    // Tag getters are lenient: numbers/booleans may also be given as strings; GetFileTagAsString returns any value's text.
    public long GetFileTagAsNumber(string fileName, string tagName) => Tag(fileName, tagName) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.TryGetInt64(out var l) ? l : (long)v.GetDouble(),
        { ValueKind: JsonValueKind.True } => 1,
        { ValueKind: JsonValueKind.False } => 0,
        { ValueKind: JsonValueKind.String } v when long.TryParse(v.GetString(), CultureInfo.InvariantCulture, out var p) => p,
        _ => throw new CBFSVaultException($"Tag '{tagName}' of '{fileName}' is not a number."),
    };

    public string GetFileTagAsString(string fileName, string tagName) =>
        Tag(fileName, tagName) is var v && v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    public bool GetFileTagAsBoolean(string fileName, string tagName) => Tag(fileName, tagName) switch
    {
        { ValueKind: JsonValueKind.True or JsonValueKind.False } v => v.GetBoolean(),
        { ValueKind: JsonValueKind.Number } v => v.GetDouble() != 0,
        { ValueKind: JsonValueKind.String } v when bool.TryParse(v.GetString(), out var b) => b,
        _ => throw new CBFSVaultException($"Tag '{tagName}' of '{fileName}' is not a boolean."),
    };

    public DateTime GetFileTagAsDateTime(string fileName, string tagName) =>
        Tag(fileName, tagName) is { ValueKind: JsonValueKind.String } v
        && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d : throw new CBFSVaultException($"Tag '{tagName}' of '{fileName}' is not a date-time.");

    public bool FileTagExists(string fileName, int tagId, string tagName)
    {
        // tagId is ignored and tags are found by name only, whereas CBFS Vault also identifies
        // tags by id.
        EnsureActive();
        return FindTags(fileName)?.ContainsKey(tagName) == true;
    }

    public void Dispose() => CloseVault();

    private JsonElement Tag(string fileName, string tagName)
    {
        EnsureActive();
        if (FindTags(fileName) is { } tags && tags.TryGetValue(tagName, out var v)) return v;
        throw new CBFSVaultException($"Tag '{tagName}' not found for '{fileName}'.");
    }

    private Dictionary<string, JsonElement> FindTags(string fileName)
    {
        var name = EntryName(fileName);
        lock (_gate) return _tags.FirstOrDefault(kv => EntryName(kv.Key) == name).Value;
    }

    private string EntryName(string fileName) => (fileName ?? string.Empty).Replace(PathSeparator, '/').TrimStart('/');
    private static bool IsMeta(string name) => name is RootDataEntry or PasswordEntry or TagsEntry;
    private static string Hash(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private void EnsureActive() { if (!Active) throw new CBFSVaultException("The vault is not open."); }

    private void EnsureUnlocked()
    {
        EnsureActive();
        if (_passwordHash != null && !string.Equals(_passwordHash, Hash(VaultPassword ?? string.Empty), StringComparison.OrdinalIgnoreCase))
            throw new CBFSVaultException("Wrong or missing vault password.");
    }

    private byte[] ReadEntry(string name)
    {
        var entry = _zip.GetEntry(name);
        if (entry == null) return null;
        using var s = entry.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    // Reads the entry to its end and checks its size and CRC-32 (the zip reader may not check stored entries).
    private static bool ReadsBackIntact(ZipArchiveEntry entry)
    {
        try
        {
            using var s = entry.Open();
            var buf = new byte[81920];
            uint crc = 0xFFFFFFFF; long total = 0; int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                total += n;
                for (var i = 0; i < n; i++) crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            }
            return total == entry.Length && ~crc == entry.Crc32;
        }
        catch (InvalidDataException) { return false; }
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
        Enumerable.Range(0, 8).Aggregate((uint)i, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1)).ToArray();

    private void OpenReader()
    {
        _file = new FileStream(VaultFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        _zip = new ZipArchive(_file, ZipArchiveMode.Read);
    }

    private void CloseReader() { _zip?.Dispose(); _zip = null; _file?.Dispose(); _file = null; }

    // Writes reopen the file briefly in update mode, then the read view is reopened.
    private void Update(Action<ZipArchive> change)
    {
        lock (_gate)
        {
            EnsureActive();
            CloseReader();
            try
            {
                using var fs = new FileStream(VaultFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Update);
                change(zip);
            }
            finally { OpenReader(); }
        }
    }

    // Writable buffer whose contents are handed to the vault once, when it is closed/disposed.
    private sealed class CommitStream(Action<byte[]> commit) : MemoryStream
    {
        private bool _done;
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_done) { _done = true; commit(ToArray()); }
            base.Dispose(disposing);
        }
    }
}
