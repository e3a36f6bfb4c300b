using System;
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    /// <summary>
    /// Editor behavior that rejects edits containing characters outside the notes set or longer
    /// than MaxCharacters, by putting back the previous text.
    /// </summary>
    public class NotesValidationBehavior : Behavior<Editor>
    {
        int _maxCharacaters = 149;
        private bool _gotNewLine = false;

        /// <summary>
        /// Set the number of supported characters for the editor.
        /// </summary>
        public int MaxCharacters
        {
            get { return _maxCharacaters; }
            set { _maxCharacaters = value; }
        }

        /// <summary>
        /// Add the text changed event when overriding the OnAttachedTo method.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnAttachedTo(Editor e)
        {
            e.TextChanged += OnTextChanged;

            base.OnAttachedTo(e);

            // Cleared on attach and detach so a newline seen while attached to one editor does not
            // hide the keyboard for the next.
            _gotNewLine = false;
        }

        /// <summary>
        /// Remove the text changed event when overriding the OnDetachingFrom method.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnDetachingFrom(Editor e)
        {
            e.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(e);

            _gotNewLine = false;
        }

        /// <summary>
        /// Filter out unsupported characters from inserted text value.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null) return;

            // A rejected newline marks that the user pressed return; the keyboard is hidden on the
            // next accepted change rather than now.
            if (TextFilters.ContainsInvalidNotesChar(args.NewTextValue))
            {
                ((Editor)sender).Text = args.OldTextValue;

                if (args.NewTextValue.Contains("\n"))
                    _gotNewLine = true;
            }
            else
            {
                if (_gotNewLine)
                {
                    // Runs on the first accepted change after a rejected newline, not on the
                    // rejection itself.
                    DependencyService.Get<IKeyboardHelper>().HideKeyboard();
                    _gotNewLine = false;
                }

                // The length check is only reached when every character is allowed.
                if (args.NewTextValue.Length > MaxCharacters)
                {
                    ((Editor)sender).Text = args.OldTextValue;
                }
            }
        }
    }

    /// <summary>
    /// Entry version with no length limit and no newline handling.
    /// </summary>
    public class NotesEntryValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry e)
        {
            e.TextChanged += OnTextChanged;

            base.OnAttachedTo(e);
        }

        protected override void OnDetachingFrom(Entry e)
        {
            e.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(e);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null) return;

            if (TextFilters.ContainsInvalidNotesChar(args.NewTextValue))
            {
                ((Entry)sender).Text = args.OldTextValue;
            }
        }
    }
}
