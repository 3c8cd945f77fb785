using NAPS2.Images;
namespace NAPS2.Pdf;
/// <summary>
/// The output settings for a PDF.
/// </summary>
/// <param name="PageSize">
/// The size of each output page.
/// </param>
/// <param name="MarginPoints">
/// The output margin for each page (specified in points).
/// Negative margin values will crop or expand the page in that dimension.
/// </param>
public record PdfImagePageLayout(PageSize PageSize, double MarginPoints = 28.3464567);
