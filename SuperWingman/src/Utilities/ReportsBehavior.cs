/*
 * Two behaviors limit report Editor and Entry text to letters, digits and TextFilters' report
 * special characters. Each one subscribes to TextChanged when attached and unsubscribes when
 * detached. Any edit that adds a disallowed character is reverted to the previous text.
 */
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    public class ReportsValidationBehavior : Behavior<Editor>
    {
        protected override void OnAttachedTo(Editor bindable)
        {
            bindable.TextChanged += OnTextChanged;

            base.OnAttachedTo(bindable);
        }

        protected override void OnDetachingFrom(Editor bindable)
        {
            bindable.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(bindable);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Null has no characters to check, so it is left alone.
            if (args.NewTextValue == null) return;

            // For example, "a_b.c@d" passes but "A,B" is reverted: unlike the scene and project
            // sets, the report set allows '.', '_' and '@' but has no comma.
            if (TextFilters.ContainsInvalidReportChar(args.NewTextValue))
            {
                ((Editor)sender).Text = args.OldTextValue;
            }
        }
    }

    public class ReportsEntryValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += OnTextChanged;

            base.OnAttachedTo(bindable);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(bindable);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null) return;

            if (TextFilters.ContainsInvalidReportChar(args.NewTextValue))
            {
                ((Entry)sender).Text = args.OldTextValue;
            }
        }
    }
}
