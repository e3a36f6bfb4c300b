/*
 * Lets the user rename a channel in a text entry and reports the outcome through EditorDismissed.
 * Completing the entry stores its text in NewChannelName and raises the event with true. The
 * dismiss button or CancelEdit raises it with false and leaves NewChannelName unchanged. Both
 * paths hide the keyboard before raising the event.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.Models;
using SuperWingman.Utilities;

namespace SuperWingman.Views.Meters
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelSettingsEditor : ContentView
    {
        bool _cancelled;

        /// <summary>
        /// Starts with an empty handler, so Invoke never meets a null delegate when nobody has
        /// subscribed.
        /// </summary>
        public event EventHandler<EditValidArgs> EditorDismissed = (a,b) =>{};

        public ChannelSettingsEditor()
        {
            InitializeComponent();
            DismissBtn.Pressed += EditCancelled;
            ChEditor.Completed += Dismissed;
        }

        public EightSeriesSignals CurrentlyEditing { get; set; }

        public string NewChannelName { get; private set; }

        void EditCancelled(object sender, EventArgs args)
        {
            CancelEdit();
        }

        void Dismissed(object sender, EventArgs e)
        {
            if (!_cancelled)
            {
                NewChannelName = ChEditor.Text;
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();
                EditorDismissed.Invoke(this, new EditValidArgs(true));
            }
            
            _cancelled = false;
        }

        public void SetEntryFocus()
        {
            ChEditor.Focus();
        }

        internal void SetChannelText(string channelName)
        {
            ChEditor.Text = channelName ?? string.Empty;
        }

        internal void CancelEdit()
        {
            // True only while the cancel event runs, so a Completed that its handlers fire
            // synchronously is skipped by Dismissed.
            _cancelled = true;
            DependencyService.Get<IKeyboardHelper>().HideKeyboard();
            EditorDismissed.Invoke(this, new EditValidArgs(false));
            _cancelled = false;
        }
    }
}
