/*
 * Lets the user draw freehand strokes over an image loaded from ImageToDrawOn.imagePath. Once the
 * view has its size, the file is decoded, scaled to fit the view with its aspect ratio kept, and
 * wrapped in a Canvas. Touch events build a Path that OnDraw shows live and that is burned into
 * the bitmap when the finger lifts. The bitmap and its JPEG bytes are static, so
 * PopulateModifiedImageData and DrawSave read whatever the last sized instance produced.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using IO = System.IO;
using Android.Widget;
using Android.OS;

using TorraLin.Interfaces;
using TorraLin.Classes;

namespace TorraLin.Droid.CustomControlsRenderer
{
    public class DrawView : ImageView
    {

        Path DrawPath;
        Paint DrawPaint, CanvasPaint;
        Canvas DrawCanvas;
        /// <summary>
        /// Static so that the static PopulateModifiedImageData can reach it; DrawCanvas draws
        /// straight into this bitmap.
        /// </summary>
        static Bitmap CanvasBitmap;

        public static ImageToDraw ImageToDrawOn;
        /// <summary>
        /// JPEG bytes set by PopulateModifiedImageData; stays null until that method runs with a
        /// bitmap present.
        /// </summary>
        public static byte[] modifiedImageData;

        public Color CurrentLineColor { get; set; }
        public float PenWidth { get; set; }



        public DrawView(Context context, ImageToDraw _imageToDrawOn) : base(context)
        {
            ImageToDrawOn = _imageToDrawOn;            
            Start();
        }

        void Start()
        {
            CurrentLineColor = Color.Black;
            // PenWidth reaches the stroke only here, so later changes to it are not applied.
            // CurrentLineColor is different, because OnDraw copies it on every frame.
            PenWidth = 5f;
            DrawPath = new Path();
            DrawPaint = new Paint()
            {
                Color = CurrentLineColor,
                AntiAlias = true,
                StrokeWidth = PenWidth
            };
            DrawPaint.SetStyle(Paint.Style.Stroke);
            DrawPaint.StrokeJoin = Paint.Join.Round;
            DrawPaint.StrokeCap = Paint.Cap.Round;

            CanvasPaint = new Paint()
            {
                Dither = true,
            };
        }

        private BitmapFactory.Options ReadBitmapDimensionsAndType()
        {
            // Bounds-only decode: fills the options with the image's size and type without
            // allocating pixels.
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(ImageToDrawOn.imagePath, options);
            return options;
        }

        private Bitmap CreateBitmapWithOptionsFromResource()
        {
            var options = ReadBitmapDimensionsAndType();
            // Reuses the probed options but now decodes the pixels, as a mutable bitmap.
            options.InJustDecodeBounds = false;
            options.InMutable = true;
            return BitmapFactory.DecodeFile(ImageToDrawOn.imagePath, options);

        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // Runs on every size change, so CanvasBitmap is rebuilt from the file and any strokes
            // committed earlier are dropped.
            var bitmap = CreateBitmapWithOptionsFromResource();

            // Sample Resized Bitmap         
            var bitmapWidth = bitmap.Width;
            var bitmapHeight = bitmap.Height;
            var viewWidth = w;
            var viewHeight = h;

            // Fits the image inside the view. A 1000x2000 bitmap in an 800x1200 view gets factor
            // 0.6 and becomes 600x1200. A 1000x1000 bitmap in a 500x1000 view gets factor 1, but
            // its width of 1000 exceeds 500, so it shrinks by 0.5 to 500x500.
            if (bitmapWidth <= bitmapHeight)
            {
                // scale using height as start point
                float viewHeightScaleFactor = (float)viewHeight / bitmapHeight;
                float width = bitmapWidth * viewHeightScaleFactor;
                if (width > viewWidth)
                {
                    // Shrinks the fitted size, whose height equals viewHeight, so that the width
                    // becomes exactly viewWidth.
                    float newWidthScaleFactor = viewWidth / width;
                    float newHeight = viewHeight * newWidthScaleFactor;
                    CanvasBitmap = Bitmap.CreateScaledBitmap(bitmap, viewWidth, (int)newHeight, false);
                }
                else
                {
                    CanvasBitmap = Bitmap.CreateScaledBitmap(bitmap, (int)width, viewHeight, false);
                }
            }
            else
            {
                // scale using width as start point
                float viewWidthScaleFactor = (float)viewWidth / bitmapWidth;
                float height = bitmapHeight * viewWidthScaleFactor;
                if (height > viewHeight) 
                {
                    float newHeightScaleFactor = viewHeight / height;
                    float newWidth = viewWidth * newHeightScaleFactor;
                    CanvasBitmap = Bitmap.CreateScaledBitmap(bitmap, (int)newWidth, viewHeight, false);
                }
                else {                    
                    CanvasBitmap = Bitmap.CreateScaledBitmap(bitmap, viewWidth, (int)height, false);
                }
            }

            DrawCanvas = new Canvas(CanvasBitmap);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            DrawPaint.Color = CurrentLineColor;

            // The bitmap sits at the top-left corner, so touch coordinates map one to one onto its
            // pixels.
            canvas.DrawBitmap(CanvasBitmap, 0, 0, CanvasPaint); 
            canvas.DrawPath(DrawPath, DrawPaint);
        }

        public static void PopulateModifiedImageData()
        {
            if (CanvasBitmap != null)
            {
                using (var stream = new IO.MemoryStream())
                {
                    // Produces a quality-75 JPEG of the scaled bitmap with its committed strokes,
                    // so the saved image has the view-fitted size, not the file's original one.
                    CanvasBitmap.Compress(Bitmap.CompressFormat.Jpeg, 75, stream);
                    modifiedImageData = stream.ToArray();
                }
            }
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            float x = e.GetX();
            float y = e.GetY();

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    DrawPath.MoveTo(x, y);
                    break;

                case MotionEventActions.Move:
                    DrawPath.LineTo(x, y);
                    break;

                // Commits the stroke into the bitmap and clears the live path, which OnDraw would
                // otherwise keep drawing separately.
                case MotionEventActions.Up:
                    DrawCanvas.DrawPath(DrawPath, DrawPaint);
                    DrawPath.Reset();
                    break;

                default:
                    return false;
            }

            Invalidate();
            return true;
        }
    }
}
