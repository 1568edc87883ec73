/*
 * Immutable record with value equality, holding a URL, file name, hash text and size.
 */
namespace AlviNix;

internal sealed record Artifact(string Url, string File, string Sha256, long Size);
