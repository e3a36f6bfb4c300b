// Stand-in for Mono.Android: Android.Widget (TextView, EditText, ListView) and Android.Text.InputTypes.
// A TextView holds its text and IME settings; the keyboard's action key reaches it through
// OnEditorAction, which raises EditorAction as Android does.
using System;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        TextFlagCapSentences = 0x4000,
        TextFlagMultiLine = 0x20000,
        TextFlagNoSuggestions = 0x80000,
    }
}

namespace Android.Widget
{
    public class TextView : View
    {
        string _text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => _text;
            set
            {
                value ??= "";
                if (MaxLength >= 0 && value.Length > MaxLength)
                    value = value.Substring(0, MaxLength);
                if (_text == value)
                    return;
                _text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The length filter on the text (-1: none).</summary>
        public int MaxLength { get; set; } = -1;
        public string Hint { get; set; }
        public ImeAction ImeOptions { get; set; }
        public string ImeActionLabel { get; private set; }
        public InputTypes InputType { get; set; } = InputTypes.ClassText;

        public event EventHandler TextChanged;

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
            public bool Handled { get; set; }
        }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetImeActionLabel(string label, ImeAction actionId)
        {
            // The action id is dropped in this stub, while Android stores it as the view's
            // ImeActionId.
            ImeActionLabel = label;
        }

        public void SetRawInputType(InputTypes type) => InputType = type;

        /// <summary>The keyboard's action key was pressed while this view has the keyboard.</summary>
        public void OnEditorAction(ImeAction actionCode)
        {
            var args = new EditorActionEventArgs(false, actionCode, null);
            EditorAction?.Invoke(this, args);
            // Only Done has a default here; Android also moves focus when a Next or Previous
            // action is not handled.
            if (!args.Handled && actionCode == ImeAction.Done)
                InputMethodManager.Instance.HideSoftInputFromWindow(WindowToken, HideSoftInputFlags.None);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }

        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }

        public void SetSelection(int index)
        {
            if (index < 0 || index > Text.Length)
                throw new IndexOutOfRangeException("setSelection " + index + " out of bounds");
            SelectionStart = SelectionEnd = index;
        }
    }

    public class ListView : ViewGroup
    {
        public ListView(Context context) : base(context) { }
    }
}
