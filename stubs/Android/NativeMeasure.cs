// Stand-in for the measuring Android does for Xamarin.Forms' native views (GetNativeSize): text
// views measure their text in the font size (Roboto's average advance, wrapped at the width given),
// plus their padding; buttons, switches, sliders and spinners have Android's sizes; images their
// bitmap's size; a plain view takes the space it is given. All sizes are in dp.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Widget;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    static class NativeMeasure
    {
        const double AdvancePerEm = 0.55;
        const double LineHeightPerEm = 1.17;
        static readonly ConditionalWeakTable<ImageSource, object> ImageSizes = new ConditionalWeakTable<ImageSource, object>();

        public static SizeRequest Measure(VisualElement element, double width, double height, AView control)
        {
            width = width < 0 ? double.PositiveInfinity : width;
            height = height < 0 ? double.PositiveInfinity : height;
            switch (element)
            {
                case Label label:
                {
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    bool wrap = label.LineBreakMode == LineBreakMode.WordWrap || label.LineBreakMode == LineBreakMode.CharacterWrap;
                    var size = Text(text, label.FontSize, width - label.Padding.HorizontalThickness, wrap, label.MaxLines);
                    var request = Request(size.Width + label.Padding.HorizontalThickness, size.Height + label.Padding.VerticalThickness, width, height);
                    // Android's label renderer lets a layout squeeze a label down to 10 dp wide.
                    return new SizeRequest(request.Request, new Size(Math.Min(10, request.Request.Width), request.Request.Height));
                }
                case Button button:
                {
                    bool ownPadding = button.IsSet(Button.PaddingProperty);
                    var padding = ownPadding ? button.Padding : new Thickness(16, 12);
                    // Android's buttons show their text in capitals unless told otherwise.
                    var text = button.TextTransform == TextTransform.None ? button.Text
                        : button.TextTransform == TextTransform.Lowercase ? button.Text?.ToLowerInvariant() : button.Text?.ToUpperInvariant();
                    var size = Text(text, button.FontSize, width - padding.HorizontalThickness, false, 1);
                    double w = size.Width + padding.HorizontalThickness, h = size.Height + padding.VerticalThickness;
                    if (!ownPadding)
                    {
                        w = Math.Max(w, 64);
                        h = Math.Max(h, 48);
                    }
                    return Request(w, h, width, height);
                }
                case InputView _:
                case Picker _:
                case DatePicker _:
                case TimePicker _:
                {
                    var textView = control as TextView;
                    var fontSize = element is Entry entry ? entry.FontSize : element is Editor editor ? editor.FontSize
                        : element is Picker picker ? picker.FontSize : 18;
                    string text = textView?.Text ?? "";
                    if (text.Length == 0)
                        text = textView?.Hint ?? "";
                    var padding = textView == null ? new Thickness(4, 12)
                        : new Thickness(textView.PaddingLeft, textView.PaddingTop, textView.PaddingRight, textView.PaddingBottom);
                    var size = Text(text, fontSize, width - padding.HorizontalThickness, element is Editor, -1);
                    return Request(size.Width + padding.HorizontalThickness, size.Height + padding.VerticalThickness, width, height);
                }
                case Switch _:
                    return Request(52, 32, width, height);
                case Slider _:
                case Stepper _:
                    return Request(Fill(width, 100), 40, width, height);
                case ActivityIndicator _:
                    return Request(48, 48, width, height);
                case ProgressBar _:
                    return Request(Fill(width, 100), 4, width, height);
                case Image image:
                {
                    var size = ImageSize(image.Source);
                    return Request(size.Width, size.Height, width, height);
                }
                case ImageButton imageButton:
                {
                    var size = ImageSize(imageButton.Source);
                    return Request(size.Width + imageButton.Padding.HorizontalThickness, size.Height + imageButton.Padding.VerticalThickness, width, height);
                }
                case TableView table:
                {
                    double rows = Platform.Cells(table).Sum(c => Platform.RowHeight(table, c, Fill(width, 0)));
                    return Request(Fill(width, 0), rows, width, height);
                }
                default:
                    // A plain Android view takes the space it is given, and none when it is not bounded.
                    return new SizeRequest(new Size(Fill(width, 0), Fill(height, 0)), Size.Zero);
            }
        }

        static double Fill(double constraint, double otherwise) => double.IsInfinity(constraint) ? otherwise : constraint;

        /// <summary>The measured size; as Android's renderers, no minimum, so a crowded layout may squeeze the view.</summary>
        static SizeRequest Request(double w, double h, double maxW, double maxH) =>
            new SizeRequest(new Size(Math.Ceiling(Math.Min(w, maxW)), Math.Ceiling(Math.Min(h, maxH))), Size.Zero);

        /// <summary>The size of a text: lines broken at words to fit the width when it wraps.</summary>
        public static Size Text(string text, double fontSize, double maxWidth, bool wrap, int maxLines)
        {
            if (fontSize <= 0)
                fontSize = 14;
            // Every character counts as the same width here (0.55 of the font size) and every line
            // as 1.17 of it, rounded up. Android instead measures each glyph of the actual font,
            // so narrow or wide text comes out at a different size than on a device. For example,
            // at 14 dp a 10-character line is 10 × 7.7 = 77 dp wide and ceil(16.38) = 17 dp high.
            double advance = fontSize * AdvancePerEm, lineHeight = Math.Ceiling(fontSize * LineHeightPerEm);
            if (string.IsNullOrEmpty(text))
                return new Size(0, lineHeight);
            // The break point is a character count derived from the average advance, so wrapping
            // never depends on the real widths of the letters, as Android's line breaking does.
            int perLine = double.IsInfinity(maxWidth) ? int.MaxValue : Math.Max(1, (int)(maxWidth / advance));
            int lines = 0, widest = 0;
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                if (!wrap || paragraph.Length <= perLine)
                {
                    lines++;
                    widest = Math.Max(widest, paragraph.Length);
                    continue;
                }
                int current = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    int length = word.Length;
                    if (current > 0 && current + 1 + length <= perLine)
                    {
                        current += 1 + length;
                        continue;
                    }
                    if (current > 0)
                        lines++;
                    while (length > perLine)
                    {
                        lines++;
                        length -= perLine;
                    }
                    current = length;
                }
                lines++;
                widest = perLine;
            }
            if (maxLines > 0)
                lines = Math.Min(lines, maxLines);
            return new Size(Math.Min(widest * advance, maxWidth), lines * lineHeight);
        }

        /// <summary>The bitmap's size (dp at the device's density), read from the image's own data.</summary>
        static Size ImageSize(ImageSource source)
        {
            if (source == null || source.IsEmpty)
                return Size.Zero;
            if (source is FontImageSource font)
                return new Size(font.Size, font.Size);
            var size = (Size)ImageSizes.GetValue(source, s => (object)ReadImageSize(s));
            return new Size(size.Width / global::Android.Emulator.Density, size.Height / global::Android.Emulator.Density);
        }

        static Size ReadImageSize(ImageSource source)
        {
            try
            {
                Stream stream = null;
                if (source is IStreamImageSource streamSource)
                    stream = Task.Run(() => streamSource.GetStreamAsync()).Result;
                else if (source is FileImageSource file && File.Exists(file.File))
                    stream = File.OpenRead(file.File);
                if (stream == null)
                    return Size.Zero;
                using (stream)
                using (var codec = SkiaSharp.SKCodec.Create(stream))
                    return codec == null ? Size.Zero : new Size(codec.Info.Width, codec.Info.Height);
            }
            catch (Exception)
            {
                return Size.Zero;
            }
        }
    }
}
