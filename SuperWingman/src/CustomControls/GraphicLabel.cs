/*
 * Renders one line of text on a SkiaSharp canvas, rotated about the view's centre, with bindable
 * text, colours, font size and rotation. Each bindable property's change callback calls the
 * matching CLR setter. That setter stores a SkiaSharp-ready copy in a private field, and painting
 * reads only those copies. Changes to Text or FontSize re-measure the text and resize the view;
 * changes to colour or rotation only repaint.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SuperWingman.CustomControls
{
    public class GraphicLabel : SKCanvasView
    {
        /// <summary>
        /// The callback routes values set by bindings or styles through the Text setter. The
        /// setter's own SetValue then stores an equal value, which raises no further change, so the
        /// cycle stops there.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(String), typeof(GraphicLabel), null, BindingMode.TwoWay, null,
                new BindableProperty.BindingPropertyChangedDelegate(
                    delegate(BindableObject currentControl, object oldValue, object newValue)
                    {
                        var CurrentControl = currentControl as GraphicLabel;
                        if (CurrentControl != null) CurrentControl.Text = (String) newValue;
                    }));

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create("BackgroundColor", typeof(Color), typeof(GraphicLabel), Color.Transparent,
                BindingMode.TwoWay, null, new BindableProperty.BindingPropertyChangedDelegate(
                    delegate(BindableObject currentControl, object oldValue, object newValue)
                    {
                        var CurrentControl = currentControl as GraphicLabel;
                        if (CurrentControl != null) CurrentControl.BackgroundColor = (Color) newValue;
                    }));

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColor", typeof(Color), typeof(GraphicLabel), Color.Black,
                BindingMode.TwoWay, null, new BindableProperty.BindingPropertyChangedDelegate(
                    delegate(BindableObject currentControl, object oldValue, object newValue)
                    {
                        var CurrentControl = currentControl as GraphicLabel;
                        if (CurrentControl != null) CurrentControl.TextColor = (Color) newValue;
                    }));

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSize", typeof(float), typeof(GraphicLabel), 16f, BindingMode.TwoWay,
                null, new BindableProperty.BindingPropertyChangedDelegate(
                    delegate(BindableObject currentControl, object oldValue, object newValue)
                    {
                        var CurrentControl = currentControl as GraphicLabel;
                        if (CurrentControl != null) CurrentControl.FontSize = (float) newValue;
                    }));

        public static readonly BindableProperty RotationProperty =
            BindableProperty.Create("Rotation", typeof(float), typeof(GraphicLabel), 0f, BindingMode.TwoWay,
                null, new BindableProperty.BindingPropertyChangedDelegate(
                    delegate(BindableObject currentControl, object oldValue, object newValue)
                    {
                        var CurrentControl = currentControl as GraphicLabel;
                        if (CurrentControl != null) CurrentControl.Rotation = (float) newValue;
                    }));

        /// <summary>
        /// These cached copies are read by measuring and painting. Their starting values match the
        /// bindable defaults.
        /// </summary>
        private string _thisText;
        private SKColor _thisBackgroundColor = Color.Transparent.ToSKColor();
        private SKColor _thisTextColor = Color.Black.ToSKColor();
        private float _thisFontSize = 16;
        private float _thisRotation = 0;

        public String Text
        {
            get => (string) GetValue(TextProperty);
            set
            {
                SetValue(TextProperty, value);
                _thisText = value;
                OnTextSet();
            }
        }
        
        public Color BackgroundColor
        {
            get => (Color) GetValue(BackgroundColorProperty);
            set
            {
                SetValue(BackgroundColorProperty, value);
                _thisBackgroundColor = value.ToSKColor();
                InvalidateSurface();
            }
        }
        
        public Color TextColor
        {
            get => (Color) GetValue(TextColorProperty);
            set
            {
                SetValue(TextColorProperty, value);
                _thisTextColor = value.ToSKColor();
                InvalidateSurface();
            }
        }
        
        public float FontSize
        {
            get => (float) GetValue(FontSizeProperty);
            set
            {
                SetValue(FontSizeProperty, value);
                _thisFontSize = value;
                OnTextSet();
            }
        }
        
        public float Rotation
        {
            get => (float) GetValue(RotationProperty);
            set
            {
                SetValue(RotationProperty, value);
                _thisRotation = value;
                InvalidateSurface();
            }
        }

        /// <summary>
        /// All drawing happens in the PaintSurface handler; the property setters only update the
        /// caches and invalidate.
        /// </summary>
        public GraphicLabel() : base()
        {
            PaintSurface += GraphicLabel_OnPaintSurface;
        }

        /// <summary>
        /// Measures the text with the same paint settings used for drawing, then sizes the view
        /// from the result.
        /// </summary>
        protected void OnTextSet()
        {
            // Null or empty text is measured as three spaces instead.
            var thisText = string.IsNullOrEmpty(_thisText) ? "   " : _thisText;

            var textBounds = new SKRect();
            using (var newPaint = new SKPaint
            {
                Color = _thisTextColor,
                TextSize = _thisFontSize,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                IsStroke = false
            })
            {
                newPaint.MeasureText(thisText, ref textBounds);
            }

            // Width and height are swapped, so the view is sized as if the text were turned by 90
            // degrees, whatever value Rotation holds. Each request adds 2 to the measured extent.
            WidthRequest = textBounds.Height + 2;
            HeightRequest = textBounds.Width + 2;
            InvalidateSurface();
        }
        
        protected void GraphicLabel_OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // With null text nothing is drawn, not even the background. Empty text still clears
            // the canvas to the background colour.
            if (_thisText == null)
                return;

            SKImageInfo info = e.Info;
            SKCanvas canvas = e.Surface.Canvas;

            float xpos = info.Width / 2.0f;
            float ypos = info.Height / 2.0f;
            
            //background Color
            canvas.Clear(_thisBackgroundColor);
            
            // These settings match those in OnTextSet, so the drawn bounds agree with the measured
            // ones. Centre alignment places the text horizontally on xpos.
            using (var newPaint = new SKPaint
            {
                Color = _thisTextColor,
                TextSize = _thisFontSize,
                IsAntialias = true,
                TextAlign = SKTextAlign.Center,
                IsStroke = false
            })
            {
                var textBounds = new SKRect();
                newPaint.MeasureText(_thisText, ref textBounds);

                // Centres the text's ink bounds vertically, where Top is negative above the
                // baseline. With Top -12, Height 16 and ypos 50, the baseline goes at 50 - 8 + 12
                // = 54, so the glyphs span 42 to 58.
                var yText = ypos - textBounds.Height / 2 - textBounds.Top;

                // The rotation pivots on the same centre point that the text is placed on. Save
                // and Restore keep it from affecting later drawing on this canvas.
                canvas.Save();
                canvas.RotateDegrees(_thisRotation, xpos, ypos);
                canvas.DrawText(_thisText, xpos, yText, newPaint);
                canvas.Restore();
            }
        }
    }
}
