/*
 * Package record whose four notice fields are optional and default to null when omitted.
 */
namespace AlviNix;

internal sealed record CatalogPackage(string Url, string File, string Sha256, long Size, string? NoticeFile = null, string? NoticeSha256 = null, long? NoticeSize = null, string? NoticeUrl = null);
