/*
 * Draws a vertical fader with SkiaSharp and lets one touch drag its thumb to change Value between
 * -50 and 20. Each paint rebuilds the track and thumb bitmaps only when their sizes change, places
 * the thumb according to Value, and records the thumb rectangle and the track length. Touch
 * handling hit-tests that rectangle to start a drag and uses that length to turn finger movement
 * into a change of Value. The resulting property change invalidates the surface, so the next paint
 * moves the thumb.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Fader : ContentView
    {
        /// <summary>
        /// Two-way by default, so a binding can both feed the fader and receive the value the user
        /// drags to. Only drag updates are clamped to Minimum..Maximum, not values set here.
        /// </summary>
        private static readonly BindableProperty ValueProperty =
            BindableProperty.Create(
                "Value", typeof(double), typeof(Fader), (double)0, BindingMode.TwoWay
            );

        /// <summary>
        /// Id of the touch that owns the current drag, or -1 when there is none; moves from other
        /// touches are ignored.
        /// </summary>
        private long _dragId = -1;
        /// <summary>
        /// Where the thumb was last painted, in canvas pixels. It stays empty until the first
        /// paint, so no press can start a drag before then.
        /// </summary>
        private SKRect _thumbRect;
        private bool _draggingThumb;
        private float _dragOffset;
        /// <summary>
        /// Distance in pixels that the thumb's top edge can travel. It is -1 until a paint sets it.
        /// </summary>
        private float _trackLength = -1;

        /// <summary>
        /// These are static, so every Fader instance shares them. The setters below dispose the
        /// bitmap being replaced.
        /// </summary>
        private static SKBitmap _backgroundBitmap;
        private static SKBitmap _thumbBitmap;

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Every change of Value, whether it comes from a binding or a drag, arrives here and
            // requests a repaint.
            if (propertyName == ValueProperty.PropertyName)
            {
                FaderView.InvalidateSurface();
            }
        }

        private SKBitmap BackgroundBitmap
        {
            get { return _backgroundBitmap; }
            set
            {
                if (_backgroundBitmap != value)
                {
                    _backgroundBitmap?.Dispose();
                    _backgroundBitmap = value;
                }
            }
        }

        private SKBitmap ThumbBitmap
        {
            get { return _thumbBitmap; }
            set
            {
                if (_thumbBitmap != value)
                {
                    _thumbBitmap?.Dispose();
                    _thumbBitmap = value;
                }
            }
        }

        private double Minimum
        {
            get { return -50; }
        }

        private double Maximum
        {
            get { return 20; }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        public Fader()
        {
            InitializeComponent();
            FaderView.PaintSurface += FaderView_PaintSurface;
            FaderView.Touch += FaderView_Touch;
        }

        /// <summary>
        /// All sizes are integers derived from the canvas width. For a 100×400 canvas: track width
        /// 25, thumb 50×100, track height 300. Track width never drops below 2.
        /// </summary>
        private int GetTrackWidth(SKImageInfo info)
        {
            return Math.Max(info.Width / 4, 2);
        }

        /// <summary>
        /// One thumb height is subtracted, so a thumb whose top edge runs from 0 to the track
        /// height stays fully inside the canvas.
        /// </summary>
        private int GetTrackHeight(SKImageInfo info)
        {
            return info.Height - GetThumbHeight(info);
        }

        private int GetThumbWidth(SKImageInfo info)
        {
            return GetTrackWidth(info) * 2;
        }

        private int GetThumbHeight(SKImageInfo info)
        {
            return GetThumbWidth(info) * 2;
        }

        /// <summary>
        /// Maps Value linearly onto the thumb's top edge, with Maximum at the top. With a track
        /// height of 300, Value 0 gives 300 - 300*50/70 ≈ 85.7, Value -50 gives 300 and Value 20
        /// gives 0.
        /// </summary>
        private SKPoint GetThumbOrigin(SKImageInfo info)
        {
            double valueRange = Maximum - Minimum;
            double valueFraction = Value - Minimum;

            float trackHeight = GetTrackHeight(info);
            float thumbY = trackHeight - (float) (trackHeight * valueFraction / valueRange);
            return new SKPoint(
                info.Width / 2f - GetThumbWidth(info) / 2f,
                thumbY
            );
        }

        private void ValidateBitmaps(SKImageInfo info)
        {
            ValidateBackgroundBitmap(info);
            ValidateThumbBitmap(info);
        }

        private void ValidateBackgroundBitmap(SKImageInfo info)
        {
            // The background is rebuilt only when the canvas size changes; _trackLength is
            // refreshed on every paint.
            if (BackgroundBitmap == null || BackgroundBitmap.Width != info.Width || BackgroundBitmap.Height != info.Height)
            {
                MakeBackgroundBitmap(info);
            }
            _trackLength = GetTrackHeight(info);
        }

        private void ValidateThumbBitmap(SKImageInfo info)
        {
            if (ThumbBitmap == null || ThumbBitmap.Width != GetThumbWidth(info) || ThumbBitmap.Height != GetThumbHeight(info))
            {
                MakeThumbBitmap(info);
            }
        }

        private void MakeBackgroundBitmap(SKImageInfo info)
        {
            var newBitmap = new SKBitmap(info);
            using (var tempCanvas = new SKCanvas(newBitmap))
            {
                tempCanvas.Clear();

                var trackWidth = GetTrackWidth(info);
                var trackHeight = GetTrackHeight(info);

                var paint = new SKPaint
                {
                    Color = SKColors.Black,
                    StrokeWidth = trackWidth
                };

                using (var backgroundPaint = paint)
                {
                    // The line runs down the centre from half a thumb height to the canvas height
                    // minus that amount, which matches the path of the thumb's centre. On a
                    // 400-pixel canvas with a 100-pixel thumb, it runs from 50 to 350.
                    float x = info.Width / 2f;
                    float y = (info.Height - trackHeight) / 2;
                    var p0 = new SKPoint(x, y);
                    var p1 = new SKPoint(x, info.Height - y);
                    tempCanvas.DrawLine(p0, p1, backgroundPaint);
                }

                _trackLength = trackHeight;
            }

            BackgroundBitmap = newBitmap;
        }

        private void MakeThumbBitmap(SKImageInfo info)
        {
            var width = GetThumbWidth(info);
            var height = GetThumbHeight(info);

            var thumbBitmap = new SKBitmap(width, height, true);
            using (var thumbCanvas = new SKCanvas(thumbBitmap))
            {
                var lightGrey = new SKColor(236, 236, 236);
                thumbCanvas.Clear(lightGrey);
            }

            ThumbBitmap = thumbBitmap;
        }

        private void FaderView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var info = e.Info;
            var canvas = e.Surface.Canvas;
            canvas.Clear();

            // Checking the bitmaps also refreshes _trackLength, which dragging divides by.
            ValidateBitmaps(info);

            canvas.DrawBitmap(BackgroundBitmap, 0, 0);

            var origin = GetThumbOrigin(info);
            canvas.DrawBitmap(ThumbBitmap, origin);

            // Saved for FaderView_Touch, so a press is matched against where the thumb actually
            // appears.
            _thumbRect = SKRect.Create(
                origin,
                new SKSize(ThumbBitmap.Width, ThumbBitmap.Height)
            );
        }

        private void FaderView_Touch(object sender, SKTouchEventArgs e)
        {
            switch (e.ActionType)
            {
                // A press starts a drag only if it lands on the thumb while no other drag is
                // running. Marking it handled keeps the later events of this touch coming to the
                // view.
                case SKTouchAction.Pressed:
                    if (!_draggingThumb && _thumbRect.Contains(e.Location))
                    {
                        _draggingThumb = true;
                        // This stores the finger Y, and every move resets it to the finger Y, so
                        // moves are measured from one finger position to the next.
                        _dragOffset = e.Location.Y;
                        _dragId = e.Id;
                        e.Handled = true;
                    }
                    break;

                case SKTouchAction.Moved:
                    if (_draggingThumb && e.Id == _dragId)
                    {
                        UpdateValueOnTouchMoved(e.Location);
                        e.Handled = true;
                    }
                    break;

                // Any other action, such as a release or a cancel, ends the drag, but only for the
                // touch that began it.
                default:
                    if (_draggingThumb && e.Id == _dragId)
                    {
                        _draggingThumb = false;
                        _dragId = -1;
                        _dragOffset = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// Moving the finger up gives a positive deltaY and raises Value. With a 300-pixel track,
        /// moving 30 pixels up adds 70*30/300 = 7.
        /// </summary>
        private void UpdateValueOnTouchMoved(SKPoint pt)
        {
            // Get the y offset
            float deltaY = _dragOffset - pt.Y;

            // Calculate change in value based on y offset
            double valueRange = Maximum - Minimum;
            float trackLength = _trackLength;
            double deltaValue = valueRange * deltaY / trackLength;

            // Calculate new value, and coerce it to between Minimum and Maximum
            double newValue = Value;
            newValue += deltaValue;
            newValue = Math.Max(newValue, Minimum);
            newValue = Math.Min(newValue, Maximum);

            // Set the value
            Value = newValue;

            // We don't want to drift if the user hits the min or max
            _dragOffset = pt.Y;
        }
    }
}
