// Stand-in for Eto.Drawing (the part SelroRo calls), handing on to System.Drawing.
using System.IO;
using sd = System.Drawing;

namespace Eto.Drawing
{
    public struct Color
    {
        public float R, G, B, A;
        public Color(float red, float green, float blue, float alpha = 1f) { R = red; G = green; B = blue; A = alpha; }
        /// <summary>Alpha comes last, as in Eto.</summary>
        public static Color FromArgb(int red, int green, int blue, int alpha = 255)
            => new Color(red / 255f, green / 255f, blue / 255f, alpha / 255f);
        internal sd.Color ToSD() => sd.Color.FromArgb((int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
    }

    public struct Size
    {
        public int Width, Height;
        public Size(int width, int height) { Width = width; Height = height; }
    }

    public struct Point
    {
        public int X, Y;
        public Point(int x, int y) { X = x; Y = y; }
    }

    public struct PointF
    {
        public float X, Y;
        public PointF(float x, float y) { X = x; Y = y; }
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }

    public struct RectangleF
    {
        public static readonly RectangleF Empty = new RectangleF();
        public float X, Y, Width, Height;
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        internal sd.RectangleF ToSD() => new sd.RectangleF(X, Y, Width, Height);
    }

    public struct Padding
    {
        public int Left, Top, Right, Bottom;
        public Padding(int all) : this(all, all) { }
        public Padding(int horizontal, int vertical) { Left = Right = horizontal; Top = Bottom = vertical; }
        internal int Horizontal => Left + Right;
        internal int Vertical => Top + Bottom;
    }

    [System.Flags]
    public enum FontStyle { None = 0, Bold = 1, Italic = 2 }

    public class Font
    {
        internal readonly sd.Font Native;
        public Font(string family, float size, FontStyle style = FontStyle.None)
        {
            Native = new sd.Font(family, size, (sd.FontStyle)style);
        }
    }

    public enum ImageFormat { Png }

    public abstract class Image : System.IDisposable
    {
        internal sd.Bitmap Native;
        public int Width => Native.Width;
        public int Height => Native.Height;
        public void Dispose() => Native.Dispose();
    }

    public class Bitmap : Image
    {
        public Bitmap(Stream stream)
        {
            // Copied so the bitmap no longer needs the stream, which callers dispose.
            using (var decoded = new sd.Bitmap(stream)) Native = new sd.Bitmap(decoded);
        }
        /// <summary>
        /// The format argument is ignored and PNG is always written, whereas Eto writes in the
        /// format passed. This stub's ImageFormat has only Png.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) => Native.Save(stream, sd.Imaging.ImageFormat.Png);
        public void Save(string fileName, ImageFormat format) => Native.Save(fileName, sd.Imaging.ImageFormat.Png);
    }

    public enum ImageInterpolation { Default, None, Low, Medium, High }

    public class Graphics
    {
        readonly sd.Graphics _g;
        internal Graphics(sd.Graphics g) { _g = g; }

        public ImageInterpolation ImageInterpolation
        {
            // Only High gets a Windows Forms mode of its own here: None, Low and Medium fall back
            // to the default mode, while Eto gives each of them its own interpolation.
            set => _g.InterpolationMode = value == ImageInterpolation.High
                ? sd.Drawing2D.InterpolationMode.HighQualityBicubic : sd.Drawing2D.InterpolationMode.Default;
        }

        public void FillRectangle(Color color, RectangleF rectangle)
            => FillRectangle(color, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

        public void FillRectangle(Color color, float x, float y, float width, float height)
        {
            using (var brush = new sd.SolidBrush(color.ToSD())) _g.FillRectangle(brush, x, y, width, height);
        }

        public void DrawRectangle(Color color, float x, float y, float width, float height)
        {
            using (var pen = new sd.Pen(color.ToSD())) _g.DrawRectangle(pen, x, y, width, height);
        }

        public void DrawImage(Image image, RectangleF rectangle) => _g.DrawImage(image.Native, rectangle.ToSD());

        public void DrawText(Font font, Color color, float x, float y, string text)
        {
            using (var brush = new sd.SolidBrush(color.ToSD())) _g.DrawString(text, font.Native, brush, x, y);
        }
    }
}
