namespace NAPS2.Images;

/// <summary>
/// A page's width and height in the given unit.
/// </summary>
public record PageSize(decimal Width, decimal Height, PageSizeUnit Unit)
{
    public static PageSize A4 { get; } = new(210, 297, PageSizeUnit.Millimetre);

    /// <summary>
    /// For example, A4's 210 mm / 25.4 gives 8.27 inches.
    /// </summary>
    public double WidthInInches => (double)Width / Unit.PerInch();

    public double HeightInInches => (double)Height / Unit.PerInch();
}

public enum PageSizeUnit
{
    Inch,
    Centimetre,
    Millimetre
}

internal static class PageSizeUnitExtensions
{
    /// <summary>
    /// Inch, and any value not listed, counts as 1 per inch.
    /// </summary>
    public static double PerInch(this PageSizeUnit unit) => unit switch
    {
        PageSizeUnit.Centimetre => 2.54,
        PageSizeUnit.Millimetre => 25.4,
        _ => 1
    };
}
