/*
 * Reads a JSON release manifest of at most 4096 bytes from a stream into a HubRelease, and returns
 * it only when IsValid accepts it. ReadAsync takes each of the four known properties once and
 * throws InvalidDataException on any unknown, repeated or wrongly typed property.
 */
using System.Text.Json;
namespace AlviNix;
internal sealed record HubRelease(string Version, string Url, long Size, string Sha256)
{
    internal const string FileName = "AlviNixSetup.exe";
    private const int MaximumManifestBytes = 4096;

    /// <summary>
    /// Version must be exactly three canonical parts: "1.2.3" passes, while "1.02.3" fails because
    /// ToString(3) yields "1.2.3". The Build check runs first so ToString(3) is never reached for
    /// two-part versions. The URL must match the fixed pattern built from that version.
    /// </summary>
    internal bool IsValid() => Version is { Length: >= 5 and <= 17 } && System.Version.TryParse(Version, out var parsed)
        && parsed.Build is >= 0 and <= 65_535 && parsed.Major <= 65_535 && parsed.Minor <= 65_535 && parsed.Revision is -1
        && parsed.ToString(3) == Version
        && Url == "https://cylara.example/downloads/hub/" + Version + "/" + FileName && Size is > 0 and <= 1_073_741_824
        && Sha256 is { Length: 64 } && Sha256.All(char.IsAsciiHexDigit);

    internal static async Task<HubRelease> ReadAsync(Stream source, CancellationToken cancellation)
    {
        var buffer = new byte[MaximumManifestBytes + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await source.ReadAsync(buffer.AsMemory(length), cancellation);
            if (read is 0) break;
            length += read;
        }
        if (length > MaximumManifestBytes) throw InvalidManifest();
        // Nesting deeper than three levels makes Parse throw JsonException instead of the manifest
        // error.
        using var document = JsonDocument.Parse(buffer.AsMemory(0, length), new JsonDocumentOptions { MaxDepth = 3 });
        if (document.RootElement.ValueKind is not JsonValueKind.Object) throw InvalidManifest();
        string? version = null, url = null, sha256 = null; long? size = null;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            switch (property.Name)
            {
                case "version" when version is null && property.Value.ValueKind is JsonValueKind.String:
                    version = property.Value.GetString(); break;
                case "url" when url is null && property.Value.ValueKind is JsonValueKind.String:
                    url = property.Value.GetString(); break;
                case "sha256" when sha256 is null && property.Value.ValueKind is JsonValueKind.String:
                    sha256 = property.Value.GetString(); break;
                // Fractional or out-of-range numbers fail TryGetInt64 and fall through to the
                // default rejection.
                case "size" when size is null && property.Value.ValueKind is JsonValueKind.Number
                    && property.Value.TryGetInt64(out var value):
                    size = value; break;
                default: throw InvalidManifest();
            }
        }
        // Missing fields become empty or zero values, which IsValid rejects.
        var release = new HubRelease(version ?? "", url ?? "", size ?? 0, sha256 ?? "");
        return release.IsValid() ? release : throw InvalidManifest();
    }

    private static InvalidDataException InvalidManifest() => new("The Hub release manifest is invalid.");
}
