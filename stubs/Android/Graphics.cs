// Stand-in for Android.Graphics on the host stand-in, doing the real pixel work through SkiaSharp; called members only.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A raster bitmap backed by an <see cref="SKBitmap"/> (always writable, so InMutable is moot).</summary>
    public sealed class Bitmap
    {
        internal Bitmap(SKBitmap native) { Native = native; }

        /// <summary>The pixels, for host code that needs to read them.</summary>
        public SKBitmap Native { get; }

        public int Width => Native.Width;
        public int Height => Native.Height;

        public enum CompressFormat { Jpeg, Png, Webp }

        /// <summary>Always returns a new bitmap; <paramref name="filter"/> selects bilinear over nearest-neighbour sampling.</summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (dstWidth <= 0 || dstHeight <= 0) throw new ArgumentException("width and height must be > 0");
            var dst = new SKBitmap(src.Native.Info.WithSize(dstWidth, dstHeight));
            var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
            if (!src.Native.ScalePixels(dst, sampling))
            {
                dst.Dispose();
                throw new InvalidOperationException("Could not scale bitmap.");
            }
            return new Bitmap(dst);
        }

        /// <summary>Encodes the pixels to <paramref name="stream"/>; quality (0-100) is ignored by PNG.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (quality < 0 || quality > 100) throw new ArgumentOutOfRangeException(nameof(quality), "quality must be 0..100");
            var skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png
                : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp
                : SKEncodedImageFormat.Jpeg;
            return Native.Encode(stream, skFormat, quality);
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            /// <summary>Accepted for compatibility; decoded bitmaps are always mutable here.</summary>
            public bool InMutable { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        /// <summary>
        /// Decodes an image file to 32-bit colour. With <c>InJustDecodeBounds</c> only the header is read
        /// into OutWidth/OutHeight and null is returned, as on Android. Returns null when the file
        /// cannot be decoded (OutWidth/OutHeight are then -1).
        /// </summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (opts != null) { opts.OutWidth = -1; opts.OutHeight = -1; }
            if (string.IsNullOrEmpty(pathName) || !File.Exists(pathName)) return null;

            using (var codec = SKCodec.Create(pathName))
            {
                if (codec == null) return null;
                var info = codec.Info;
                if (opts != null) { opts.OutWidth = info.Width; opts.OutHeight = info.Height; }
                if (opts != null && opts.InJustDecodeBounds) return null;

                // Like Android's ARGB_8888 default: grayscale sources are widened too, so colour strokes stay coloured.
                info = info.WithColorType(SKImageInfo.PlatformColorType)
                           .WithAlphaType(info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
                var native = SKBitmap.Decode(codec, info);
                if (native == null)
                {
                    if (opts != null) { opts.OutWidth = -1; opts.OutHeight = -1; }
                    return null;
                }
                return new Bitmap(native);
            }
        }
    }

    /// <summary>Draws straight into the pixels of the bitmap it was created for.</summary>
    public class Canvas
    {
        readonly SKCanvas _canvas;

        public Canvas(Bitmap bitmap)
        {
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
            _canvas = new SKCanvas(bitmap.Native);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
            using (var skPaint = paint?.ToSKPaint())
                _canvas.DrawBitmap(bitmap.Native, left, top, new SKSamplingOptions(SKFilterMode.Linear), skPaint);
            _canvas.Flush();
        }

        public void DrawPath(Path path, Paint paint)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (paint == null) throw new ArgumentNullException(nameof(paint));
            using (var skPaint = paint.ToSKPaint())
            using (var skPath = path.Builder.Snapshot())
                _canvas.DrawPath(skPath, skPaint);
            _canvas.Flush();
        }
    }

    /// <summary>Built with an SKPathBuilder (SKPath's own MoveTo/LineTo are obsolete); drawn as an SKPath snapshot.</summary>
    public class Path
    {
        internal SKPathBuilder Builder { get; } = new SKPathBuilder();

        public void MoveTo(float x, float y) => Builder.MoveTo(x, y);
        public void LineTo(float x, float y) => Builder.LineTo(x, y);
        public void Reset() => Builder.Reset();
    }

    /// <summary>Drawing settings; defaults match Android (black, fill, hairline, butt cap, miter join, no anti-alias).</summary>
    public class Paint
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public enum Join { Miter, Round, Bevel }
        public enum Cap { Butt, Round, Square }

        Style _style = Style.Fill;

        public Color Color { get; set; } = Color.Black;
        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        public bool Dither { get; set; }
        public Join StrokeJoin { get; set; } = Join.Miter;
        public Cap StrokeCap { get; set; } = Cap.Butt;

        public void SetStyle(Style style) => _style = style;

        /// <summary>A fresh SKPaint with these settings; the caller disposes it.</summary>
        internal SKPaint ToSKPaint() => new SKPaint
        {
            Color = new SKColor(Color.R, Color.G, Color.B, Color.A),
            IsAntialias = AntiAlias,
            IsDither = Dither,
            StrokeWidth = StrokeWidth,
            Style = _style == Style.Stroke ? SKPaintStyle.Stroke
                : _style == Style.FillAndStroke ? SKPaintStyle.StrokeAndFill
                : SKPaintStyle.Fill,
            StrokeJoin = StrokeJoin == Join.Round ? SKStrokeJoin.Round
                : StrokeJoin == Join.Bevel ? SKStrokeJoin.Bevel
                : SKStrokeJoin.Miter,
            StrokeCap = StrokeCap == Cap.Round ? SKStrokeCap.Round
                : StrokeCap == Cap.Square ? SKStrokeCap.Square
                : SKStrokeCap.Butt,
        };
    }

    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static Color Black => new Color(0, 0, 0, 255);
    }
}

namespace Android.Graphics.Drawables
{
    // Only imported by the Droid files; C# needs a type in a namespace for `using` to resolve it.
    internal static class NamespaceAnchor { }
}

namespace Android.Content.Res
{
    // Only imported by the Droid files; C# needs a type in a namespace for `using` to resolve it.
    internal static class NamespaceAnchor { }
}
