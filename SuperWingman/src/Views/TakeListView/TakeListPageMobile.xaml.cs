/*
 * Mirrors a TakeListViewModel on a mobile screen. The constructor subscribes to the view model's
 * events and the take table's events, and the handlers redraw a take table, a take-info panel and
 * a track-name list, mostly on the main thread. Picks made in the take table are re-raised as
 * NewTakeSelected, NewTakeInfoSelected and NewTakePlaySelected, carrying the table's
 * SelectedHandle. Edits to the info fields are written into the view model's SelectedTake and then
 * announced through SelectedTakeParameterChanged or TrackNameUpdated. The focus handlers share
 * _PreeditText, so a field's unfocus reports a change only when its text differs from the text it
 * had on focus.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.ViewModels;
using SuperWingman.Models;
using SuperWingman.Models.TransportModel;
using SuperWingman.Utilities;
using SuperWingman.Graphics;
using SuperWingman.CustomControls;
using SuperWingman.Models.TakeListModel;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;
using TakeListModel = SuperWingman.Models.TakeListModel;

namespace SuperWingman.Views.TakeListView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TakeListPageMobile : ContentView
    {
        public TakeListPageMobile(TakeListViewModel takeListViewModel)
        {
            // InitializeComponent has to run first, because the named XAML elements such as
            // TakeTable are only created by it and the subscriptions below use them.
            InitializeComponent();

            _TakeVM = takeListViewModel;
            _TakeVM.TakeSelected += OnTakeSelected;
            _TakeVM.TakeListCleared += OnTakeListCleared;
            _TakeVM.RecordTakeUpdated += OnRecordTakeUpdated;
            _TakeVM.TakeDeleted += OnTakeDeleted;
            _TakeVM.UpdateEditable += UpdatedTracksEditable;
            _TakeVM.TransportStateChanged += OnTransportStateChanged;
            _TakeVM.TakeStatusUpdated += OnTakeListStatusUpdated;

            TakeTable.NewTakeSelected += OnNewTakeSelected;
            TakeTable.NewTakeInfoSelected += OnNewTakeInfoSelected;
            TakeTable.NewTakePlaySelected += OnNewTakePlaySelected;
            // The table gets the same view model, so it reads takes from the same source this view
            // edits.
            TakeTable.ViewModel = takeListViewModel;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Once layout is done, the other info labels are widened to the project label's width
            // when it is the wider one, so the label column lines up. If ProjectLabel is not
            // wider, nothing changes.
            base.OnSizeAllocated(width, height);
            //Adjust the Take Info display
            if (ProjectLabel.Width > SceneLabel.Width)
            {
                SceneLabel.WidthRequest = ProjectLabel.Width;
                TakeNumberLabel.WidthRequest = ProjectLabel.Width;
                NotesLabel.WidthRequest = ProjectLabel.Width;
                StickyLabel.WidthRequest = ProjectLabel.Width;
                StickyLabel.MinimumWidthRequest = ProjectLabel.Width;
            }
        }

        private void OnTakeListStatusUpdated(Object sender, EventArgs e)
        {
            // The row height and the spinner are changed inside a main-thread dispatch. Loading
            // opens the row to 40 and starts the indicator, FinishedLoading collapses it to 0 and
            // stops it, and any other state leaves both as they are.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                switch (_TakeVM.TakeListState)
                {
                    case TakeListModel.TakeListStatus.Loading:
                        TakeListLoadingRow.Height = 40;
                        TakeListLoadingInd.IsRunning = true;
                        break;
                    case TakeListModel.TakeListStatus.FinishedLoading:
                        TakeListLoadingRow.Height = 0;
                        TakeListLoadingInd.IsRunning = false;
                        break;
                    default:
                        break;
                }
            });
        }

        private void OnTransportStateChanged(Object sender, EventArgs e)
        {
            // Current/next markers are refreshed with false only when the transport is not
            // recording. Play/stop state follows IsPlaying in both cases.
            if (!_TakeVM.TransportState.IsRecording())
            {
                TakeTable.UpdateCurrentNext(false);
            }

            if (_TakeVM.TransportState.IsPlaying())
            {
                TakeTable.UpdateTrackPlayOrStop(true);
            }
            else
            {
                TakeTable.UpdateTrackPlayOrStop(false);
            }
        }

        public void UnFocusEditors()
        {
            // Drops focus from each info field so that none of them keeps the keyboard.
            StickyEditor.Unfocus();
            NotesEditor.Unfocus();
            TakeEditor.Unfocus();
            ProjectEditor.Unfocus();
            SceneEditor.Unfocus();
        }

        #region TakeSelectedEvents

        public event EventHandler<NewTakeSelectedArgs>? NewTakeSelected;

        public async void OnNewTakeSelected(object? sender, EventArgs args)
        {
            // The await resets the info scroll view to the top before the event is raised and the
            // visibility changes, so the panel opens at its start.
            await TakeInfoScrollView.ScrollToAsync(0, 0, false);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                NewTakeSelected.Invoke(this, new NewTakeSelectedArgs(TakeTable.SelectedHandle));
                // Shows the scrolling info view and hides the other two grids.
                TakeInfoScrollView.IsVisible = true;
                TakeInfoViewGrid.IsVisible = false;
                TakeInfoListGrid.IsVisible = false;
            });

        }


        public event EventHandler<NewTakeSelectedArgs>? NewTakeInfoSelected;

        public void OnNewTakeInfoSelected(object? sender, EventArgs args)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Passes the same handle as a plain selection, but reveals TakeInfoViewGrid
                // instead of the scroll view.
                NewTakeInfoSelected.Invoke(this, new NewTakeSelectedArgs(TakeTable.SelectedHandle));
                TakeInfoScrollView.IsVisible = false;
                TakeInfoViewGrid.IsVisible = true;
                TakeInfoListGrid.IsVisible = false;
            });

        }

        public event EventHandler<NewTakeSelectedArgs>? NewTakePlaySelected;
        public void OnNewTakePlaySelected(object? sender, EventArgs args)
        {
            // The second argument is true here. Unlike the other two pick handlers, this one
            // changes no visibility and raises the event on the calling thread.
            NewTakePlaySelected.Invoke(this, new NewTakeSelectedArgs(TakeTable.SelectedHandle,true));
        }

        public void DisplayTakeList()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                TakeInfoScrollView.IsVisible = false;
                TakeInfoViewGrid.IsVisible = false;
                TakeInfoListGrid.IsVisible = true;
                // Brings the loading row and spinner in line with TakeListState, using the same
                // values as OnTakeListStatusUpdated. A list shown while loading therefore shows
                // the spinner. Other states leave them unchanged.
                if (_TakeVM.TakeListState == TakeListModel.TakeListStatus.FinishedLoading)
                {
                    TakeListLoadingRow.Height = 0;
                    TakeListLoadingInd.IsRunning = false;
                }
                else if (_TakeVM.TakeListState == TakeListModel.TakeListStatus.Loading)
                {
                    TakeListLoadingRow.Height = 40;
                    TakeListLoadingInd.IsRunning = true;
                }
            });
        }


        void OnTakeSelected(Object sender, TakeSelectedArgs e)
        {
            // isNext compares the take with NextTake using ==, before the dispatch.
            bool isNext = (e.Take == _TakeVM.TakeList.Takes.NextTake);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                TakeTable.UpdateSelected();
                if (isNext)
                {
                    // The next take gets no circle button: it is faded out and disabled. Any other
                    // take gets a visible button coloured from its Circled flag, and a null take
                    // counts as not circled.
                    CircleButton.Opacity = 0;
                    CircleButton.IsEnabled = false;
                }
                else
                {
                    CircleButton.Opacity = 1;
                    CircleButton.IsEnabled = true;
                    CircleTakeUpdated(e.Take?.Circled == true);
                }
                TakeFrame.HeightRequest = 55;
                UpdateTrackNameTable(e.Take);
                // The sticky note is shown only for the next take.
                SetStickyVisable(isNext);
            });
        }
        
        #endregion


        #region TakeInfoEntryEvents
        
        public event EventHandler<TakeParameterChangeArgs>? SelectedTakeParameterChanged;

        private void OnFocused(object sender, FocusEventArgs e)
        {
            // Stores the focused field's text as the baseline for its unfocus handler. A sender
            // that is neither Editor nor Entry leaves the previous baseline in place.
            Editor? editor = sender as Editor;
            if (editor != null)
            {
                _PreeditText = editor.Text;
            }
            else
            {
                Entry? entry = sender as Entry;
                if (entry != null)
                {
                    _PreeditText = entry.Text;
                }
            }
        }

        private void OnStickyUnfocused(object? sender, FocusEventArgs args)
        {
            Entry? entry = sender as Entry;
            // Unchanged text raises nothing. Changed text is written to SelectedTake before the
            // event, so listeners read the new value.
            if (entry != null && entry.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.Sticky = entry.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.Sticky));
            }
        }

        public void OnNotesUnfocused(object? sender, FocusEventArgs e)
        {
            Editor? editor = sender as Editor;
            // Works like the sticky handler, but for the notes Editor, with TakeParameters.Notes.
            if (editor != null && editor.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.Notes = editor.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.Notes));
            }
        }

        public void OnNotesTextChanged(object? sender, TextChangedEventArgs e)
        {

        }

        public void OnTakeUnfocused(object? sender, FocusEventArgs e)
        {
            Entry? entry = sender as Entry;
            if (entry != null)
            {
                //Make sure it's in the expected format.
                int value;
                // Numeric text is padded to at least two digits before the comparison. For example
                // "7" becomes "07" and "123" stays "123", while text that is not a number is kept
                // as typed. Because the padding comes first, typing "7" over "07" counts as
                // unchanged.
                if (int.TryParse(entry.Text, out value))
                {
                    entry.Text = value.ToString("D2");
                }
                if (entry.Text != _PreeditText)
                {
                    _TakeVM.SelectedTake.TakeNumber = entry.Text;
                    SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.TakeNumber));
                }
            }
        }

        public void OnSceneUnfocused(object? sender, FocusEventArgs e)
        {
            Entry? entry = sender as Entry;
            // Writes the scene name and reports SceneName only when the text changed since focus.
            if (entry != null && entry.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.SceneName = entry.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.SceneName));
            }
        }

        public void OnProjectUnfocused(object? sender, FocusEventArgs e)
        {
            Entry? entry = sender as Entry;
            // Writes the project name and reports Project only when the text changed since focus.
            if (entry != null && entry.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.Project = entry.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.Project));
            }
        }

        public void OnTakeParameterUpdated(Object? sender, TakeParameterChangeArgs e)
        {
            // Only a Take sender is handled. A circle change recolours the button, a Tracks change
            // rebuilds the track list, and any other parameter refreshes that take's row in the
            // table.
            Take? take = sender as Take;
            if (take != null)
            {
                switch (e.TakeParameter)
                {
                    case TakeParameters.CircleTake:
                        CircleTakeUpdated(take.Circled);
                        break;
                    case TakeParameters.Tracks:
                       UpdateTrackNameTable(take); 
                        break;
                    default:
                        TakeTable.UpdateTakeInfo(take);
                        break;
                }
            }
        }

        #endregion


        #region TrackEntryEvents

        private void UpdateTrackNameTable(Take take)
        {
            // A null take leaves the current track rows in place.
            if (take != null)
            {
                //Update track names
                UInt64 takeChannels = take.TracksBitmap;
                // Rebuilds the rows from scratch, one for each set bit of TracksBitmap, where bit
                // x matches TrackNames[x]. For example, bitmap 0b101 with four track names gives
                // rows for tracks 0 and 2. Bits at or above TrackNames.Count are not tested.
                TakeTracks.Clear();
                int validTrackCount = 0;
                for (int x = 0; x < _TakeVM.TrackNames.Count; x++)
                {
                    if ((1L << x & (long)takeChannels) != 0)
                    {
                        (string signalName, EightSeriesSignals signalType) = _TakeVM.TrackNames[x];
                        // Rows take ProjectLabel.Width so their label column lines up with the
                        // info labels above.
                        TakeInfoRow trackRow = new TakeInfoRow(ProjectLabel.Width, (signalName, signalType));
                        trackRow.TrackEditor.Text = take.GetTrackName((byte)x);
                        // Each row's EditCompleted goes to TrackNameEdited, which reports the new
                        // name.
                        trackRow.EditCompleted += TrackNameEdited;
                        TakeTracks.Add(trackRow);
                        validTrackCount++;
                    }
                }
                _ = Device.InvokeOnMainThreadAsync(() =>
                {
                    //Make sure the table can display all the tracks + note
                    int totalRowCount = _TakeVM.TrackNames.Count;
                    System.Diagnostics.Debug.WriteLine("Track Name Rows: " + totalRowCount + " " + validTrackCount + " Table Height: " + TakeTracksTable.Height);
                    // Each track row gets 30 units plus 15 overall, so three tracks give a height
                    // of 105.
                    TakeTracksTable.MinimumHeightRequest = 30 * validTrackCount + 15;
                    TakeTracksTable.HeightRequest = 30 * validTrackCount + 15;
                });
            }
        }

        internal void UpdatedTracksEditable(Object? sender, EventArgs e)
        {
            // The sticky editor is touched only while it is visible. SetStickyVisable keeps it
            // disabled while it is hidden.
            if (StickyEditor.IsVisible)
            {
                StickyEditor.IsEnabled = _TakeVM.TakeEditable;
            }

            foreach (TakeInfoRow trackInfo in TakeTracks)
            {
                trackInfo.TrackEditor.IsEnabled = _TakeVM.TakeEditable;
            }
        }

        internal void UpdateChannelName(Object sender, ChannelNameArgs args)
        {
            // A rename applies only to the selected take. The first row whose TrackId equals the
            // channel gets the name, and the search stops there.
            if (args.TakeHandle == _TakeVM.SelectedTake?.TakeHandle)
            {
                foreach (TakeInfoRow row in TakeTracks)
                {
                    if (args.Channel == row.TrackId)
                    {
                        row.TrackEditor.Text = args.Name!;
                        break;
                    }
                }
            }
        }

        public event EventHandler<ChannelNameArgs>? TrackNameUpdated;
        private void TrackNameEdited(object? sender, EventArgs e)
        {
            // A sender that is not a TakeInfoRow is ignored. Otherwise the event carries the
            // selected take's handle, the row's TrackId, Channel_asActual and the edited text.
            TakeInfoRow row = sender as TakeInfoRow;
            if (row != null)
            {
                TrackNameUpdated.Invoke(this, new ChannelNameArgs(_TakeVM.SelectedTake!.TakeHandle!, row.TrackId, ChannelSettingsModel.SignalType.Channel_asActual, row.TrackEditor.Text));
            }
        }
        #endregion


        #region CircleEvents

        bool Circled
        {
            // The circled state is read from the button colour rather than stored.
            // CircleTakeUpdated is the only code here that sets that colour.
            get { return CircleButton.BackgroundColor == Art.CHANNEL_MUTED_COLOR; }
        }

        void CircleTakeUpdated(Boolean circled)
        {
            // The colour change is posted to the main thread, because callers run on other
            // threads.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (circled)
                {
                    CircleButton.BackgroundColor = Art.CHANNEL_MUTED_COLOR;
                }
                else
                {
                    CircleButton.BackgroundColor = Art.TakeEntryGray;

                }
            });
        }

        public void CircleTakeReleased(object? sender, EventArgs e)
        {
            // The take toggles only when the button colour agrees with the model. After a toggle
            // the colour stays old until CircleTakeUpdated runs, and a second release before then
            // does nothing.
            if (Circled == _TakeVM.SelectedTake.Circled)
            {
                _TakeVM.SelectedTake.Circled = !_TakeVM.SelectedTake.Circled;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.CircleTake));
            }
        }

        #endregion


        #region VMChangeEvents

        public void OnTakeListCleared(Object? sender, int oldCount)
        {
            //Start over from scratch
            TakeTable.ClearRows();
            // Once the table is emptied, only the next take's row is added back, and the next take
            // becomes the selection.
            TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.NextTake, -1);
            SelectTake(_TakeVM.TakeList.Takes.NextTake.TakeHandle);
        }

        internal void OnTakeListChanged(Object sender, NewTakeSelectedArgs e)
        {
            // The table is expected to hold one row per take plus the row for the next take. When
            // the counts differ, a row for e.NewHandle is added, and current/next markers are
            // refreshed for the recording state.
            if (TakeTable.RowCount != _TakeVM.TakeList.Takes.Takes.Count + 1)
            {
                TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.GetTakeByHandle(e.NewHandle), -1);
                TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
            }
        }

        /// <summary>
        /// Called when record is stopped so that table shows last recorded take is actually the current take
        /// instead of what it was at the start of the record operation.
        /// </summary>
        public void OnRecordTakeUpdated(Object? sender, NewTakeSelectedArgs args)
        {
            // Adds a row for the current take and then moves the selection to it, so the table
            // highlights the recorded take.
            TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.CurrentTake, 1);
            TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
            SelectTake(_TakeVM.TakeList.Takes.CurrentTake.TakeHandle);
        }

        public void OnTakeDeleted(Object? sender, TakeDeletedArgs args)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Removal and reselection happen together on the main thread.
                TakeTable.RemoveTakeByHandle(args.Handle);
                if (_TakeVM.SelectedTake?.TakeHandle == args.Handle) //If the deleted take is the same as the currently selected take
                {
                    SelectTake(0); //Clear the currently selected take (display next take)
                }
            });
        }
        #endregion

        #region UtilityFunctions

        private void SetMaxNoteLength(int max)
        {
            // Only NotesValidationBehavior instances are updated; other behaviors keep their
            // settings.
            foreach (Behavior behavior in NotesEditor.Behaviors)
            {
                NotesValidationBehavior? validationBehavior = behavior as NotesValidationBehavior;
                if (validationBehavior != null)
                {
                    validationBehavior.MaxCharacters = max;
                }
            }
        }

        private void SetStickyVisable(bool visible)
        {
            if (visible)
            {           
                // The next take shows the sticky editor, enabled according to TakeEditable, and
                // notes are capped at 149 characters. Other takes hide the sticky editor and allow
                // 200 characters.
                NotesFrame.Margin = 0;
                StickyEditor.IsEnabled = _TakeVM.TakeEditable;
                StickyEditor.IsVisible = true;
                StickyLabel.WidthRequest = ProjectLabel.Width;
                StickyLabel.MinimumWidthRequest = ProjectLabel.Width;
                stickyNoteFrame.IsVisible = true;
                SetMaxNoteLength(149);

            }
            else
            {
                StickyEditor.IsEnabled = false;
                StickyEditor.IsVisible = false;
                stickyNoteFrame.IsVisible = false;
                SetMaxNoteLength(200);

            }
        }

        void SelectTake(uint handle)
        {
            // NewTakeSelected is raised before the table is updated. The table then takes the
            // handle, refreshes its current/next markers and highlight, and the sticky note is
            // shown only when the handle is the next take's.
            NewTakeSelected.Invoke(this, new NewTakeSelectedArgs(handle));
            
            TakeTable.SelectedHandle = handle;
            TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
            TakeTable.UpdateSelected();
            SetStickyVisable(handle == _TakeVM.TakeList.Takes.NextTake.TakeHandle);
        }

        #endregion

        /// <summary>
        /// Assigned once in the constructor. Every handler reads and writes takes through it.
        /// </summary>
        private readonly TakeListViewModel _TakeVM;

        /// <summary>
        /// Holds the focused field's text, starting out empty, and the unfocus handlers compare
        /// against it.
        /// </summary>
        string _PreeditText = String.Empty;
    }
}
