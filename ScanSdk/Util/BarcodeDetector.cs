using System.Drawing;
using NAPS2.Images;
using ZXing;

namespace NAPS2.Util;

/// <summary>Finds a barcode on a page, for scanned and imported pages alike.</summary>
public static class BarcodeDetector
{
    public static BarcodeDetection Detect(Bitmap bitmap)
    {
        var reader = new BarcodeReaderGeneric { AutoRotate = true, Options = { TryHarder = true } };
        var source = new RGBLuminanceSource(Pixels.Bgr32(bitmap), bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGR32);
        var result = reader.Decode(source);
        return new BarcodeDetection { IsDetected = result != null, DetectedText = result?.Text };
    }
}
