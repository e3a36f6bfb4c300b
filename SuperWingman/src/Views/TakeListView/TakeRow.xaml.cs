using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Graphics;
using SuperWingman.Models.TakeListModel;

namespace SuperWingman.Views.TakeListView
{
    // *** Event Notes ***
    //   The event NewTakeSelected is passed TakeView objects (for simplicity)
    //   Click on the row to get a TakeRow passed
    //         Single tap expects immediate response, used to select entry
    //   Click the play icon to get a TakeRow passed to play MIDI portion of entry
    //         Playing will change the color of the play button (TakeListView response to event)
    //         SelectionState is for display only and actual play determines play button color
    //   Click the info icon to get a TakeRow passed
    //         This will show an alert to the user with Notes and delete option
    //
    // So basically, no matter what, the TakeView passed relates to the TakeView that
    //   the user was interested in
    public partial class TakeRow : ViewCell
    {
        /// <summary>
        /// These fields hold the next and current state. They are written only through the
        /// properties below, so the setters can keep the two states exclusive.
        /// </summary>
        bool _IsNext;
        bool _IsCurrent;

        public event EventHandler NewTakeSelected = delegate {};
        public event EventHandler NewTakeInfoSelected = delegate {};
        public event EventHandler NewTakePlaySelected = delegate {};

        public TakeRow()
        {
            InitializeComponent();
            // A row made this way has handle 0 and empty text. No button handlers are attached, so
            // it never raises the play or info events.
            TakeHandle = 0;
        }

        public TakeRow(Take take)
        {
            InitializeComponent();

            // These are initialized via XAML BindingExtensions
            TakeHandle = take.TakeHandle;
            TakeText = take.Filename;
            TakeNotesText = take.Notes;

            // The Info and Play images have a selection indicator
            // We always call the SetImages method even if it's just for one image
            TakeListInfoImage.SetImages(Art.InfoWhite, Art.InfoGray);
            // The play and info buttons are shown only on phones. UpdateRowState keeps this rule
            // through InfoImageDisplay and the Idiom check in the stopped branch.
            TakeListInfoImage.IsVisible = Device.Idiom == TargetIdiom.Phone;
            TakeListInfoImage.ButtonReleased += TakeListInfoImage_ButtonReleased;

            TakeListPlayImage.SetImages(Art.PlayWhite, Art.PlayGray);
            TakeListPlayImage.IsVisible = Device.Idiom == TargetIdiom.Phone;
            TakeListPlayImage.ButtonReleased += TakeListPlayImage_ButtonReleased;
        }

        public void OnCellTapped(object sender, EventArgs args)
        {
            // Even though this is a tap of the cell, send the TakeView to the TakeListView
            NewTakeSelected(this, new EventArgs());
        }

        private void TakeListInfoImage_ButtonReleased(object sender, EventArgs args)
        {
            // Send the TakeView to the TakeListView
            NewTakeInfoSelected(this, new EventArgs());
        }

        private void TakeListPlayImage_ButtonReleased(object sender, EventArgs args)
        {
            // IsPlaying is set before the event fires, so the handler sees this row as playing
            // when it calls UpdateRowState. Nothing in this class ever sets IsPlaying back to
            // false.
            IsPlaying = true;

            // Even though this is a play action, send the TakeView to the TakeListView
            NewTakePlaySelected(this, new EventArgs());
        }


        //- TakeRow -----------------------

        public uint TakeHandle { get; }

        // vvvvvvvvvvvvvvv
        // Used within XAML commands with a BindingSource - Do not use as is
        // ^^^^^^^^^^^^^^^
        public static readonly BindableProperty TakeTextProperty =
            BindableProperty.Create(propertyName: "TakeText",
                                    returnType: typeof(string),
                                    declaringType: typeof(string),
                                    defaultValue: string.Empty,
                                    defaultBindingMode: BindingMode.OneWay);
        public string TakeText
        {
            set { SetValue(TakeTextProperty, value); }
            get { return (string)GetValue(TakeTextProperty); }
        }

        // vvvvvvvvvvvvvv
        // Used within XAML commands with a BindingSource - Do not use as is
        // ^^^^^^^^^^^^^^
        public static readonly BindableProperty TakeTimeProperty =
            BindableProperty.Create(propertyName: "TakeTimeText",
                                    returnType: typeof(string),
                                    declaringType: typeof(string),
                                    defaultValue: string.Empty,
                                    defaultBindingMode: BindingMode.OneWay);
        public string TakeTimeText
        {
            set { SetValue(TakeTimeProperty, value); }
            get { return (string)GetValue(TakeTimeProperty); }
        }

        // vvvvvvvvvvvvvvv
        // Used within XAML commands with a BindingSource - Do not use as is
        // ^^^^^^^^^^^^^^^
        public static readonly BindableProperty TakeNotesProperty =
            BindableProperty.Create(propertyName: "TakeNotesText",
                                    returnType: typeof(string),
                                    declaringType: typeof(string),
                                    defaultValue: string.Empty,
                                    defaultBindingMode: BindingMode.OneWay);
        public string TakeNotesText
        {
            set { SetValue(TakeNotesProperty, value); }
            get { return (string)GetValue(TakeNotesProperty); }
        }


        private void InfoImageDisplay(bool isDisplay)
        {
            // The info button starts hidden, and only phones may show it. On other idioms
            // isDisplay has no effect.
            TakeListInfoImage.IsVisible = false;
            if (Device.Idiom == TargetIdiom.Phone)
                TakeListInfoImage.IsVisible = isDisplay;
        }

        // *******************************************
        //  This is the only place that you're allowed
        //    to change the row's color
        // *******************************************
        public void UpdateRowState(bool stopped)
        {
            // The row colour is set first and then the play, text, info and marker colours. Later
            // steps overwrite earlier ones, so the next/current block has the final say on
            // TakeLabel colour and on play and info visibility.
            RowGrid.BackgroundColor = IsSelected? Art.TakeEntryGray : Color.White;

            // Now handle configuration for the play row
            if (stopped)
            {
                TakeListPlayImage.SetImages(Art.PlayWhite, Art.PlayGray);
                if (IsSelected)
                    TakeListPlayImage.SelectImage(true);
                else
                    TakeListPlayImage.SelectImage(false);

                if (Device.Idiom == TargetIdiom.Phone)
                    TakeListPlayImage.IsVisible = true;
            }
            else if (IsPlaying)
            {
                // The green images mark the row that is playing. SelectImage must follow SetImages
                // so the selection state applies to the new image pair.
                TakeListPlayImage.SetImages(Art.PlayWhiteGreen, Art.PlayGrayGreen);
                if (IsSelected)
                    TakeListPlayImage.SelectImage(true);
                else
                    TakeListPlayImage.SelectImage(false);
            }
            else
            {
                // The play button is never shown when something else is playing
                TakeListPlayImage.IsVisible = false;
            }

            // Now handle the configuration of the text based upon the selected state
            // We'll start with normal. With no special states, just simple selection
            if (IsRecording && IsCurrent)
            {
                // The recording colour wins over selection, so a selected row that is recording
                // still shows record-coloured time and notes. The info button is hidden here, but
                // the IsCurrent block below shows it again.
                TakeTime.TextColor  = Art.TakeRecordColor;;
                TakeNotes.TextColor = Art.TakeRecordColor;
                InfoImageDisplay(false);
            }
            else if (IsSelected)
            {
                TakeTime.TextColor  = Color.White;
                TakeNotes.TextColor = Color.White;

                TakeListInfoImage.SelectImage(true);
                InfoImageDisplay(true);
            }
            else
            {
                TakeTime.TextColor  = Color.Black;
                TakeNotes.TextColor = Color.Black;

                TakeListInfoImage.SelectImage(false);
                InfoImageDisplay(true);
            }

            // A next row always hides the play button, even when stopped is true, because this
            // block runs after the play handling.
            if (IsNext)
            {
                NextCurrentlabel.Text      = "[Next]";
                NextCurrentlabel.TextColor = Art.NextTakeText;
                NextCurrentlabel.Opacity   = 1;
                TakeLabel.TextColor        = Art.NextTakeText;

                InfoImageDisplay(true);
                TakeListPlayImage.IsVisible = false;
            }
            else if (IsCurrent)
            {
                NextCurrentlabel.Text = "[Current]";
                // Only the current row can be recording, because the property setters clear
                // IsRecording on every other row.
                if (IsRecording)
                {
                    NextCurrentlabel.TextColor = Art.TakeRecordColor; ;
                    TakeLabel.TextColor        = Art.TakeRecordColor; ;
                    InfoImageDisplay(true);
                    TakeListPlayImage.IsVisible = false;
                }
                else
                {
                    InfoImageDisplay(true);
                    if (IsSelected)
                    {
                        NextCurrentlabel.TextColor = Color.White;
                        TakeLabel.TextColor = Color.White;
                        TakeListInfoImage.SelectImage(true);
                    }
                    else
                    {
                        NextCurrentlabel.TextColor = Color.Black;
                        TakeLabel.TextColor        = Color.Black;
                        TakeListInfoImage.SelectImage(false);
                    }
                }

                NextCurrentlabel.Opacity = 1;
            }
            else // Neither next nor current
            {
                // We don't really have anything to change at this time
                // But we do need to put the text back, so do it every time
                NextCurrentlabel.Opacity = 0;
                // The take name colour must be reset here because the next or recording states may
                // have left it coloured on an earlier call.
                TakeLabel.TextColor      = IsSelected? Color.White : Color.Black;
            }
        }

        // vvvvvvvvvv
        //  Properties - Three strong modes NextTake, CurrentTake, and Recording
        // ^^^^^^^^^^
        public bool IsNext
        {
            set
            {
                _IsNext     = value;
                // Setting IsNext true clears IsCurrent and IsRecording, so a row is never both
                // next and current and never records while it is next. Setting it false leaves
                // both untouched.
                _IsCurrent &= !_IsNext;
                IsRecording &= !_IsNext;
            }
            get { return _IsNext; }
        }

        public bool IsCurrent
        {
            set
            {
                // Setting IsCurrent true clears IsNext. IsRecording is kept only while the row is
                // current, so clearing IsCurrent also stops the recording display.
                _IsCurrent  = value;
                _IsNext    &= !_IsCurrent;
                IsRecording &= _IsCurrent;
            }
            get { return _IsCurrent; }
        }

        public bool IsRecording { set; get; }

        public bool IsSelected  { set; get; }
        public bool IsPlaying   { set; get; }
    }
}
