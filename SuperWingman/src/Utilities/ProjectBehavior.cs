/*
 * Two behaviors limit project-name Editor and Entry text to letters, digits and TextFilters'
 * project special characters. Each one subscribes to TextChanged when attached and unsubscribes
 * when detached. Any edit that adds a disallowed character is undone by putting back the previous
 * text.
 */
using Xamarin.Forms;

namespace SuperWingman.Utilities
{
    public class ProjectValidationBehavior : Behavior<Editor>
    {
        protected override void OnAttachedTo(Editor e)
        {
            e.TextChanged += OnTextChanged;

            base.OnAttachedTo(e);
        }

        protected override void OnDetachingFrom(Editor e)
        {
            e.TextChanged -= OnTextChanged;

            base.OnDetachingFrom(e);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            // Null has no characters to check, so it is left alone.
            if (args.NewTextValue == null) return;

            // For example, "Take.1" is reverted because the project set has no period or
            // underscore.
            if (TextFilters.ContainsInvalidProjectChar(args.NewTextValue))
            {
                ((Editor)sender).Text = args.OldTextValue;
            }
        }
    }

    public class ProjectEntryValidationBehavior : Behavior<Entry>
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

            if (TextFilters.ContainsInvalidProjectChar(args.NewTextValue))
            {
                ((Entry)sender).Text = args.OldTextValue;
            }
        }
    }
}
