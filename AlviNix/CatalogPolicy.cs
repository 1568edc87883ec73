/*
 * Checks catalog data with anchored regular expressions and length limits for ids, file names,
 * SHA-256 digests, version strings and download URLs. ValidApp combines these checks, so one
 * failing field rejects the whole app entry. ValidArtifact applies the same name, digest, size and
 * optional URL checks to the package executable and to its optional notice text file. The class
 * holds no state beyond the shared static regexes.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace AlviNix;

internal static class CatalogPolicy
{
    private static readonly Regex Id = new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.CultureInvariant);

    private static readonly Regex Leaf = new("^[a-zA-Z0-9][a-zA-Z0-9._-]{0,76}$", RegexOptions.CultureInvariant);

    private static readonly Regex Digest = new("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);

    private static readonly Regex NumericVersion = new("^[0-9]{1,5}(?:\\.[0-9]{1,5}){1,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches reserved Windows device names in any case. ValidLeaf tests only the text before the
    /// first dot, so names like "nul.txt" or "COM1.exe" are rejected.
    /// </summary>
    private static readonly Regex DeviceName = new("^(?:con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static bool ValidId(string? value)
    {
        return value is not null && Id.IsMatch(value) && !DeviceName.IsMatch(value);
    }

    internal static bool ValidLeaf(string? value, string extension)
    {
        return value is not null && Leaf.IsMatch(value) &&
            !value.Contains("..", StringComparison.Ordinal) &&
            value.EndsWith(extension, StringComparison.OrdinalIgnoreCase) &&
            !DeviceName.IsMatch(value.Split('.')[0]);
    }

    internal static bool ValidUrl(string? url)
    {
        // TLS-only, exact host, no credentials/query/fragment, and every URL segment is a valid leaf
        // name. This closes newline and colon abuse before an externally supplied value reaches an OS
        // shell or a local file name.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IdnHost.Equals("cylara.example", StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            url!.Contains('\\') ||
            !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
            uri.AbsolutePath.Length > 252)
        {
            return false;
        }

        // Index 11 is the length of "/downloads/", so only the segments after it are checked. For
        // example, "/downloads/tools/app.exe" gives "tools" and "app.exe". A doubled or trailing
        // slash yields an empty segment, which fails Leaf.
        var segments = uri.AbsolutePath[11..].Split('/');
        return segments.All(segment => Leaf.IsMatch(segment) &&
            !segment.Contains("..", StringComparison.Ordinal));
    }

    internal static bool ValidApp(CatalogApp app)
    {
        if (app?.Package is null || !ValidId(app.Id) || !CleanText(app.Name, 70) ||
            !CleanText(app.Summary, 280) || app.Version is null || !NumericVersion.IsMatch(app.Version) ||
            !Version.TryParse(app.Version, out _))
        {
            return false;
        }
        var package = app.Package;
        if (!ValidArtifact(new Artifact(package.Url, package.File, package.Sha256,
            package.Size), ".exe", 2_147_483_648))
        {
            return false;
        }
        // If any notice field is present, the whole notice must be valid. A missing file or digest
        // becomes "" and a missing size becomes 0, which fail the Leaf, Digest and size checks.
        if ((package.NoticeFile is not null || package.NoticeSha256 is not null ||
                package.NoticeSize is not null || package.NoticeUrl is not null) &&
            !ValidArtifact(new Artifact(package.NoticeUrl, package.NoticeFile ?? "",
                package.NoticeSha256 ?? "", package.NoticeSize ?? 0), ".txt", 8 * 1024 * 1024))
        {
            return false;
        }
        return true;
    }

    private static bool ValidArtifact(Artifact artifact, string extension, long maximumSize)
    {
        return ValidLeaf(artifact.File, extension) && artifact.Sha256 is not null &&
            Digest.IsMatch(artifact.Sha256) && artifact.Size is > 0 && artifact.Size <= maximumSize &&
            (artifact.Url is null || ValidUrl(artifact.Url));
    }

    private static bool CleanText(string? value, int max)
    {
        // Rejects null, whitespace-only and over-length text. Tab, newline and carriage return are
        // the only control characters allowed.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= max &&
            value.All(character => !char.IsControl(character) ||
                character is '\t' or '\n' or '\r');
    }
}
