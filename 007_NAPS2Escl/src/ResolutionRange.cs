namespace NAPS2.Escl;

/// <summary>
/// Describes a supported resolution range.
/// </summary>
/// <param name="Min">The minimum resolution in DPI.</param>
/// <param name="Max">The maximum resolution in DPI.</param>
/// <param name="Normal">The "normal" resolution in DPI.</param>
public record ResolutionRange(int Min, int Max, int Normal);
