// Stand-in for the renderer side of SkiaSharp.Views.Forms: an SKCanvasView whose InvalidateSurface
// paints, on the main thread's next pass, through a real SkiaSharp raster surface of the view's size in
// pixels, and whose Touch the host raises (locations in pixels, as on a device).
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public enum SKTouchAction { Entered, Pressed, Moved, Released, Cancelled, Exited, WheelChanged }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location)
        {
            Id = id;
            ActionType = type;
            Location = location;
        }
        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }
        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public SKCanvasView()
        {
            SizeChanged += (s, e) => InvalidateSurface();
        }

        bool _paintPending;

        /// <summary>
        /// Asks for a repaint: as on a device, the view paints on the main thread's next pass, once,
        /// at its size then in pixels (the screen's scaling factor).
        /// </summary>
        public void InvalidateSurface()
        {
            if (_paintPending)
                return;
            _paintPending = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        void Paint()
        {
            _paintPending = false;
            var scale = Device.Info?.ScalingFactor ?? 1;
            var width = (int)Math.Ceiling(Width * scale);
            var height = (int)Math.Ceiling(Height * scale);
            if (width <= 0 || height <= 0 || !IsVisible || PaintSurface == null)
                return;
            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }

        /// <summary>Called by the host's input when a finger touches the view.</summary>
        public void SendTouch(SKTouchEventArgs e)
        {
            if (EnableTouchEvents)
                Touch?.Invoke(this, e);
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));

        public static Color ToFormsColor(this SKColor color) =>
            Color.FromRgba(color.Red, color.Green, color.Blue, color.Alpha);
    }
}
