using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace NAPS2.Images.Transforms;

public abstract class Transform
{
    public abstract Bitmap Apply(Bitmap bitmap);
}

/// <summary>Turns a page clockwise by any angle in degrees; the page grows to hold the turned image, on white.</summary>
public class RotationTransform(double angle) : Transform
{
    public double Angle { get; } = angle;

    public override Bitmap Apply(Bitmap bitmap)
    {
        var radians = Angle * Math.PI / 180;
        var (cos, sin) = (Math.Abs(Math.Cos(radians)), Math.Abs(Math.Sin(radians)));
        var width = (int)Math.Round(bitmap.Width * cos + bitmap.Height * sin);
        var height = (int)Math.Round(bitmap.Width * sin + bitmap.Height * cos);
        var result = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format24bppRgb);
        if (bitmap.HorizontalResolution > 0) result.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
        using var g = Graphics.FromImage(result);
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.TranslateTransform(width / 2f, height / 2f);
        g.RotateTransform((float)Angle);
        g.DrawImage(bitmap, -bitmap.Width / 2f, -bitmap.Height / 2f, bitmap.Width, bitmap.Height);
        return result;
    }
}
