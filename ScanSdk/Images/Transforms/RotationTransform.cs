using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NAPS2.Ocr;

namespace NAPS2.Images.Transforms;

public abstract class Transform
{
    public abstract Bitmap Apply(Bitmap bitmap);

    /// <summary>Where a word of a page of the given size lies after the transform.</summary>
    public abstract OcrWord Apply(OcrWord word, int width, int height);
}

/// <summary>Turns a page clockwise by any angle in degrees; the page grows to hold the turned image, on white.</summary>
public class RotationTransform(double angle) : Transform
{
    public double Angle { get; } = angle;

    private double Radians => Angle * Math.PI / 180;

    private (int Width, int Height) GrownSize(int width, int height)
    {
        var (cos, sin) = (Math.Abs(Math.Cos(Radians)), Math.Abs(Math.Sin(Radians)));
        return (Math.Max(1, (int)Math.Round(width * cos + height * sin)), Math.Max(1, (int)Math.Round(width * sin + height * cos)));
    }

    public override Bitmap Apply(Bitmap bitmap)
    {
        var (width, height) = GrownSize(bitmap.Width, bitmap.Height);
        var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        if (bitmap.HorizontalResolution > 0) result.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
        using var g = Graphics.FromImage(result);
        g.Clear(Color.White);
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.TranslateTransform(width / 2f, height / 2f);
        g.RotateTransform((float)Angle);
        g.DrawImage(bitmap, -bitmap.Width / 2f, -bitmap.Height / 2f, bitmap.Width, bitmap.Height);
        return result;
    }

    /// <summary>The word's corners turned about the page's centre onto the grown page; its box is the one around them.</summary>
    public override OcrWord Apply(OcrWord word, int width, int height)
    {
        var (grownWidth, grownHeight) = GrownSize(width, height);
        var (cos, sin) = (Math.Cos(Radians), Math.Sin(Radians));
        var corners = new[] { (word.Left, word.Top), (word.Left + word.Width, word.Top), (word.Left, word.Top + word.Height),
                (word.Left + word.Width, word.Top + word.Height) }
            .Select(c => (X: c.Item1 - width / 2.0, Y: c.Item2 - height / 2.0))
            .Select(c => (X: grownWidth / 2.0 + c.X * cos - c.Y * sin, Y: grownHeight / 2.0 + c.X * sin + c.Y * cos)).ToList();
        var (left, top) = ((int)Math.Round(corners.Min(c => c.X)), (int)Math.Round(corners.Min(c => c.Y)));
        return word with
        {
            Left = left, Top = top, Width = (int)Math.Round(corners.Max(c => c.X)) - left, Height = (int)Math.Round(corners.Max(c => c.Y)) - top
        };
    }
}
