// Stand-in for Xamarin.Forms.Platform.Android's renderers: each element shown gets the renderer
// registered for its type (an Android view), whose OnElementChanged and OnElementPropertyChanged run
// as on a device. The base renderers the app extends (Entry, Editor, Picker, DatePicker, TableView)
// create their native views and keep them in step with the element both ways: text, focus, the
// keyboard's action key (Entry: Completed) and losing focus (Editor: Completed). A ScrollView
// scrolls where the app asks and reports the scroll finished.
using System;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

[assembly: ExportRenderer(typeof(Entry), typeof(EntryRenderer))]
[assembly: ExportRenderer(typeof(Editor), typeof(EditorRenderer))]
[assembly: ExportRenderer(typeof(Picker), typeof(PickerRenderer))]
[assembly: ExportRenderer(typeof(DatePicker), typeof(DatePickerRenderer))]
[assembly: ExportRenderer(typeof(TableView), typeof(TableViewRenderer))]
[assembly: ExportRenderer(typeof(ScrollView), typeof(ScrollViewRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }
        public TElement NewElement { get; }
        public TElement OldElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement) { }
    }

    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        event EventHandler<VisualElementChangedEventArgs> ElementChanged;
        event EventHandler<PropertyChangedEventArgs> ElementPropertyChanged;
        SizeRequest GetDesiredSize(double widthConstraint, double heightConstraint);
        void SetElement(VisualElement element);
    }

    public class FormsEditText : EditText
    {
        public FormsEditText(Context context) : base(context)
        {
            // An EditText's default padding (dp) until the app sets its own.
            SetPadding(4, 12, 4, 12);
        }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public AView View => this;

        public event EventHandler<VisualElementChangedEventArgs> ElementChanged;
        public event EventHandler<PropertyChangedEventArgs> ElementPropertyChanged;

        void IVisualElementRenderer.SetElement(VisualElement element)
        {
            if (element != null && !(element is TElement))
                throw new ArgumentException("Element is not of type " + typeof(TElement), nameof(element));
            SetElement((TElement)element);
        }

        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnPropertyChanged;
                ((IVisualElementController)old).FocusChangeRequested -= OnFocusChangeRequested;
            }
            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnPropertyChanged;
                ((IVisualElementController)element).FocusChangeRequested += OnFocusChangeRequested;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) =>
            ElementChanged?.Invoke(this, new VisualElementChangedEventArgs(e.OldElement, e.NewElement));

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) =>
            ElementPropertyChanged?.Invoke(this, e);

        protected virtual void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e) { }

        public virtual SizeRequest GetDesiredSize(double widthConstraint, double heightConstraint) =>
            NativeMeasure.Measure(Element, widthConstraint, heightConstraint, null);

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnPropertyChanged;
                ((IVisualElementController)Element).FocusChangeRequested -= OnFocusChangeRequested;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>The renderer of elements no renderer is registered for: a plain view group.</summary>
    public class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context) { }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => default;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                Control.FocusChange -= OnNativeFocusChange;
                RemoveView(Control);
            }
            Control = control;
            control.FocusChange += OnNativeFocusChange;
            AddView(control);
        }

        void OnNativeFocusChange(object sender, FocusChangeEventArgs e)
        {
            if (Element != null)
                ((IElementController)Element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, e.HasFocus);
            OnNativeFocusChanged(e.HasFocus);
        }

        protected virtual void OnNativeFocusChanged(bool hasFocus) { }

        protected override void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            if (Control == null)
                return;
            if (e.Focus)
                Control.RequestFocus();
            else
                Control.ClearFocus();
        }

        public override SizeRequest GetDesiredSize(double widthConstraint, double heightConstraint) =>
            NativeMeasure.Measure(Element, widthConstraint, heightConstraint, Control);
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context) { }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
            {
                var control = CreateNativeControl();
                control.TextChanged += (s, a) => ((IElementController)Element)?.SetValueFromRenderer(Entry.TextProperty, Control.Text);
                control.EditorAction += OnEditorAction;
                SetNativeControl(control);
            }
            // Only max length, text, placeholder and return key reach the native view in this
            // stub. Xamarin's EntryRenderer also applies font, text color, keyboard, password and
            // alignment to the EditText, and those changes are ignored here.
            Control.MaxLength = Element.MaxLength;
            Control.Text = Element.Text;
            Control.Hint = Element.Placeholder;
            Control.ImeOptions = ToImeAction(Element.ReturnType);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Control != null)
            {
                if (e.PropertyName == Entry.TextProperty.PropertyName && Control.Text != (Element.Text ?? ""))
                    Control.Text = Element.Text;
                else if (e.PropertyName == Entry.PlaceholderProperty.PropertyName)
                    Control.Hint = Element.Placeholder;
                else if (e.PropertyName == InputView.MaxLengthProperty.PropertyName)
                    Control.MaxLength = Element.MaxLength;
                else if (e.PropertyName == Entry.ReturnTypeProperty.PropertyName)
                    Control.ImeOptions = ToImeAction(Element.ReturnType);
            }
            base.OnElementPropertyChanged(sender, e);
        }

        void OnEditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Done || e.ActionId == Control.ImeOptions ||
                (e.ActionId == ImeAction.ImeNull && e.Event?.KeyCode == Keycode.Enter))
            {
                var token = Control.WindowToken;
                Control.ClearFocus();
                InputMethodManager.Instance.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
                ((IEntryController)Element).SendCompleted();
            }
            e.Handled = true;
        }

        static ImeAction ToImeAction(ReturnType type) => type switch
        {
            ReturnType.Go => ImeAction.Go,
            ReturnType.Next => ImeAction.Next,
            ReturnType.Search => ImeAction.Search,
            ReturnType.Send => ImeAction.Send,
            _ => ImeAction.Done,
        };
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context) { }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
            {
                var control = CreateNativeControl();
                control.InputType |= global::Android.Text.InputTypes.TextFlagMultiLine;
                control.TextChanged += (s, a) => ((IElementController)Element)?.SetValueFromRenderer(Editor.TextProperty, Control.Text);
                SetNativeControl(control);
            }
            // As with Entry, only max length, text and placeholder are applied. Xamarin's
            // EditorRenderer also applies font, colors, keyboard and alignment, which this stub
            // leaves unset.
            Control.MaxLength = Element.MaxLength;
            Control.Text = Element.Text;
            Control.Hint = Element.Placeholder;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Control != null)
            {
                if (e.PropertyName == Editor.TextProperty.PropertyName && Control.Text != (Element.Text ?? ""))
                    Control.Text = Element.Text;
                else if (e.PropertyName == Editor.PlaceholderProperty.PropertyName)
                    Control.Hint = Element.Placeholder;
                else if (e.PropertyName == InputView.MaxLengthProperty.PropertyName)
                    Control.MaxLength = Element.MaxLength;
            }
            base.OnElementPropertyChanged(sender, e);
        }

        /// <summary>An Editor's editing completes when it loses focus.</summary>
        protected override void OnNativeFocusChanged(bool hasFocus)
        {
            if (!hasFocus && Element != null)
                ((IEditorController)Element).SendCompleted();
        }
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(Context context) : base(context) { }

        protected override EditText CreateNativeControl() => new EditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(CreateNativeControl());
            UpdateText();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Picker.SelectedIndexProperty.PropertyName || e.PropertyName == Picker.TitleProperty.PropertyName
                || e.PropertyName == Picker.ItemsSourceProperty.PropertyName)
                UpdateText();
        }

        void UpdateText()
        {
            int index = Element.SelectedIndex;
            Control.Hint = Element.Title;
            Control.Text = index >= 0 && index < Element.Items.Count ? Element.Items[index] : "";
        }

        global::Android.App.AlertDialog _dialog;

        /// <summary>As Android's picker: focusing it opens a list dialog; picking an item selects it, and the
        /// dialog going away (item or Cancel) takes the focus off the picker.</summary>
        protected override void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            e.Result = true;
            if (!e.Focus)
            {
                _dialog?.Dismiss();
                return;
            }
            if (_dialog != null)
                return;
            var controller = (IElementController)Element;
            _dialog = new global::Android.App.AlertDialog.Builder(Context)
                .SetTitle(Element.Title ?? "")
                .SetItems(Element.Items.ToArray(), (s, a) => controller.SetValueFromRenderer(Picker.SelectedIndexProperty, a.Which))
                .SetNegativeButton("Cancel", (s, a) => { })
                .Create();
            _dialog.DismissEvent += (s, a) =>
            {
                _dialog = null;
                controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            };
            controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            _dialog.Show();
        }
    }

    /// <summary>
    /// Xamarin's DatePickerRenderer opens a date dialog when the picker is tapped or focused. This
    /// one only shows the formatted date as text: a focus request just focuses the text field, and
    /// Date changes only when the app sets it.
    /// </summary>
    public class DatePickerRenderer : ViewRenderer<DatePicker, EditText>
    {
        public DatePickerRenderer(Context context) : base(context) { }

        protected override EditText CreateNativeControl() => new EditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(CreateNativeControl());
            UpdateText();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == DatePicker.DateProperty.PropertyName || e.PropertyName == DatePicker.FormatProperty.PropertyName)
                UpdateText();
        }

        void UpdateText() => Control.Text = Element.Date.ToString(Element.Format);
    }

    public class TableViewRenderer : ViewRenderer<TableView, global::Android.Widget.ListView>
    {
        public TableViewRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.ListView CreateNativeControl() => new global::Android.Widget.ListView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);
            // The native list gets no adapter here, unlike Xamarin's TableViewRenderer, which
            // fills it with the cells' views through one. In this stub the cells' views are added
            // under this renderer by Platform's AttachCells instead.
            if (e.NewElement != null && Control == null)
                SetNativeControl(CreateNativeControl());
        }
    }

    /// <summary>As Android's scroll view: a scroll the app asks for moves the content, within its range,
    /// and then reports the scroll finished (ScrollToAsync completes).</summary>
    public class ScrollViewRenderer : VisualElementRenderer<ScrollView>
    {
        public ScrollViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<ScrollView> e)
        {
            if (e.OldElement != null)
                e.OldElement.ScrollToRequested -= OnScrollToRequested;
            if (e.NewElement != null)
                e.NewElement.ScrollToRequested += OnScrollToRequested;
            base.OnElementChanged(e);
        }

        /// <summary>
        /// The position is set at once and the scroll reported finished straight away, with
        /// ShouldAnimate ignored. Xamarin's renderer animates the scroll when asked to and reports
        /// it finished only after the animation ends. There is also no native scrolling by the
        /// user.
        /// </summary>
        void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            var controller = (IScrollViewController)Element;
            var point = e.Mode == ScrollToMode.Position
                ? new Point(e.ScrollX, e.ScrollY)
                : controller.GetScrollPositionForElement((VisualElement)e.Element, e.Position);
            double x = Math.Max(0, Math.Min(point.X, Element.ContentSize.Width - Element.Width));
            double y = Math.Max(0, Math.Min(point.Y, Element.ContentSize.Height - Element.Height));
            controller.SetScrolledPosition(x, y);
            controller.SendScrollFinished();
        }
    }
}
