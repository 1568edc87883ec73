namespace AlviNix;

/// <summary>
/// The catalog document as served: its list of apps.
/// </summary>
internal sealed record ReleaseCatalog(List<CatalogApp> Apps);
