/*
 * Record pairing a list of catalog apps with a source string; the list itself stays mutable.
 */
using System.Collections.Generic;

namespace AlviNix;

internal sealed record Library(List<CatalogApp> Apps, string Source);
