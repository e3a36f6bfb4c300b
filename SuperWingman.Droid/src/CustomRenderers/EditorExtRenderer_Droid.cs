/*
 * Customises the Android editor for Xamarin.Forms Editor controls. It works around the max-length
 * issue by clearing the text before the base renderer applies MaxLength and restoring it
 * afterwards. For TakeEditor elements, it turns the custom return-key setting into Android IME
 * options and a label, and keeps them updated when that property changes. While the view is
 * attached to a window, an editor-action handler hides the soft keyboard and clears focus when the
 * user presses Done or Enter.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using SuperWingman.CustomControls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Editor), typeof(SuperWingman.Droid.CustomRenderers.EditorExtRenderer_Droid))]
namespace SuperWingman.Droid.CustomRenderers
{
    public class EditorExtRenderer_Droid : EditorRenderer
    {
        public EditorExtRenderer_Droid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            // Per https://bugzilla.xamarin.com/67/67444/please-fix-64-character.html, this element
            // has a bug where the max length specified is always 64. As a work around, remove any
            // text and restore it after the underlying EditText has MaxLength set properly.
            bool restoreText = false;
            string text = string.Empty;

            Editor newEditor = e.NewElement;
            if (newEditor != null)
            {
                Editor oldEditor = e.OldElement;
                // Text is saved only when the element is being swapped and the new MaxLength is
                // larger, for example from 64 to 200. On a first attach OldElement is null, so
                // nothing is cleared or restored.
                if (oldEditor != null && (newEditor.MaxLength > oldEditor.MaxLength))
                {
                    restoreText = true;
                    text = newEditor.Text;
                    newEditor.Text = string.Empty;
                }
            }

            // The base renderer builds or updates the native EditText and applies MaxLength here,
            // which is why the text must be cleared before this call and restored after it.
            base.OnElementChanged(e);

            if (Control != null && e.NewElement != null)
            {
                // Only TakeEditor elements get IME, suggestion, background and padding changes; a
                // plain Editor keeps the base renderer's look.
                var takeEditor = e.NewElement as TakeEditor;
                if (takeEditor != null)
                {
                    // The IME action is found by matching the enum value against ImeAction through
                    // EnumExtensions, and the action label shown on the key is the enum value's
                    // name.
                    Control.ImeOptions = takeEditor.ReturnKeyType.GetValueFromDescription();
                    Control.SetImeActionLabel(takeEditor.ReturnKeyType.ToString(), Control.ImeOptions);

                    // Setting only the no-suggestions flag as the raw input type turns off the
                    // keyboard's word suggestions for this editor.
                    Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);
                    Control.SetBackgroundColor(Android.Graphics.Color.Transparent);
                    Control.SetPadding(0, 0, 0, 0);

                    if (restoreText)
                    {
                        newEditor.Text = text;  // restore text once control has been updated
                    }
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Matching the property name as a string keeps the IME action and its label in step
            // when ReturnKeyType changes after the control was created.
            if (e.PropertyName == "ReturnKeyType")
            {
                TakeEditor takeEditor = sender as TakeEditor;
                if (takeEditor != null)
                {
                    Control.ImeOptions = takeEditor.ReturnKeyType.GetValueFromDescription();
                    Control.SetImeActionLabel(takeEditor.ReturnKeyType.ToString(), Control.ImeOptions);
                }
            }
        }

        /// <summary>
        /// The handler is added each time the view is attached and removed in OnDetachedFromWindow,
        /// so subscriptions stay paired and the handler runs at most once per action.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            Control.EditorAction += OnEditAction;
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            Control.EditorAction -= OnEditAction;
        }

        /// <summary>
        /// Logs every editor action to the console, then closes the keyboard and drops focus for a
        /// Done action or an Enter key event.
        /// </summary>
        private void OnEditAction(object sender, Android.Widget.TextView.EditorActionEventArgs args)
        {
            System.Console.WriteLine("ImeAction ID:{0}, Event:{1}, Handled:{2}",
                                      args.ActionId, args.Event, args.Handled);
            if (args.ActionId == ImeAction.Done)
            {
                var manager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
                manager.HideSoftInputFromWindow(this.WindowToken, HideSoftInputFlags.None);

                Control.ClearFocus();
                // Returning here stops a Done action that also carries an Enter key event from
                // hiding the keyboard a second time.
                return;
            }

            // Event is null for actions that do not come from a key press, so it is checked before
            // KeyCode is read.
            if(args.Event!=null && args.Event.KeyCode == Keycode.Enter)
            {
                var manager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
                manager.HideSoftInputFromWindow(this.WindowToken, HideSoftInputFlags.None);

                Control.ClearFocus();
            }
        }
    }
}
