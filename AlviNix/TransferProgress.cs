/*
 * Record for a phase label, with a percent that defaults to null when not given.
 */
namespace AlviNix;

internal sealed record TransferProgress(string Phase, int? Percent = null);
