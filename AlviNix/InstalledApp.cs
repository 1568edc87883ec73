/*
 * Value-compared record pairing a catalog app with a generation string.
 */
namespace AlviNix;

internal sealed record InstalledApp(string Generation, CatalogApp App);
