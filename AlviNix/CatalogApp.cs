/*
 * Immutable record describing an app by id, name, summary, version and its package.
 */
namespace AlviNix;

internal sealed record CatalogApp(string Id, string Name, string Summary, string Version, CatalogPackage Package);
