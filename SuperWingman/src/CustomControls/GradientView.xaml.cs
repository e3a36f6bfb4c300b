/*
 * Fills the whole view with a two-colour linear gradient, drawn on an SKCanvasView that is created
 * in code and set as the content. The gradient runs from the top-left corner to the right edge
 * when Horizontal is true, and to the bottom edge otherwise.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GradientView : ContentView
    {
        public bool Horizontal { get; set; }
        public Color StartColor { get; set; } = Color.Transparent;
        public Color EndColor { get; set; } = Color.Transparent;

        public GradientView()
        {
            InitializeComponent();
            var canvas = new SKCanvasView();
            canvas.PaintSurface += OnCanvasViewPaintSurface;
            Content = canvas;
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            var info = args.Info;
            SKCanvas canvas = args.Surface.Canvas;
            canvas.Clear();

            var colors = new SKColor[] {StartColor.ToSKColor(), EndColor.ToSKColor()};
            var pt0 = new SKPoint(0, 0);
            var pt1 = Horizontal ? new SKPoint(info.Width, 0) : new SKPoint(0, info.Height);
            // Null positions spread the two colours evenly. Clamp holds the end colours beyond the
            // two points, which here lie on the edges of the rectangle.
            var shader = SKShader.CreateLinearGradient(pt0, pt1, colors, null, SKShaderTileMode.Clamp);
            var paint = new SKPaint { Style = SKPaintStyle.Fill, Shader = shader };
            canvas.DrawRect(new SKRect(0, 0, info.Width, info.Height), paint);
        }
    }
}
