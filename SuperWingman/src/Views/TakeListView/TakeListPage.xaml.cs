/*
 * Drives the take list panel: it keeps a take table, the selected take's text fields, the circle
 * button and per-track name rows in step with a TakeListViewModel. The constructor subscribes to
 * the view model's events, whose handlers rebuild rows, switch selection and show the sticky field
 * only for the next take. Each editor records its text on focus and, on unfocus, writes a changed
 * value into the selected take and raises SelectedTakeParameterChanged. Track name edits leave
 * through TrackNameUpdated, and selection changes leave through NewTakeSelected. UI work raised
 * from view model events is posted to the main thread for loading, circle, record and delete
 * updates.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SuperWingman.CustomControls;
using Xamarin.Essentials;
using SuperWingman.ViewModels;
using SuperWingman.Graphics;
using SuperWingman.Utilities;
using SuperWingman.Models;
using SuperWingman.Models.TakeListModel;
using static SuperWingman.Models.TransportModel.TransportStateExtensions;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.TakeListView
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TakeListPage : ContentView
    {
		private readonly TakeListViewModel _TakeVM;
		/// <summary>
		/// The editor that currently has focus; OnFocused sets it, each unfocus handler clears it,
		/// and OnTakeSelectionChanging reads it to restore focus across a take switch.
		/// </summary>
		private VisualElement _focusElement;

		public TakeListPage(TakeListViewModel takeListViewModel)
		{
            InitializeComponent();
            _TakeVM = takeListViewModel;

			// All view model handlers are attached before the table gets its view model, so events
			// raised during that assignment already reach this view.
			_TakeVM.TakeSelectionChanging += OnTakeSelectionChanging;
			_TakeVM.TakeSelected += OnTakeSelected;
			_TakeVM.TakeListCleared += OnTakeListCleared;
			_TakeVM.RecordTakeUpdated += OnRecordTakeUpdated;
			_TakeVM.TakeDeleted += OnTakeDeleted;
			_TakeVM.UpdateEditable += UpdatedTracksEditable;
			_TakeVM.TransportStateChanged += OnTransportStateChanged;
            _TakeVM.TakeStatusUpdated += OnTakeListStatusUpdated;
			TakeTable.NewTakeSelected += OnNewTakeSelected;
			TakeTable.ViewModel = takeListViewModel;
		}
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Align prefix labels
            if (ProjectLabel.Width > SceneLabel.Width)
            {
                SceneLabel.WidthRequest = ProjectLabel.Width;
                TakeNumberLabel.WidthRequest = ProjectLabel.Width;
                NotesLabel.WidthRequest = ProjectLabel.Width;
                StickyLabel.WidthRequest = ProjectLabel.Width;
                StickyLabel.MinimumWidthRequest = ProjectLabel.Width;
            }
        }

        private void OnTakeListStatusUpdated(object sender, EventArgs e)
        {
			TakeListStatus state = _TakeVM.TakeListState;
			// Only Loading and FinishedLoading change the spinner; any other status leaves it as
			// it is.
			switch (state)
			{
				case TakeListStatus.Loading:
					Device.BeginInvokeOnMainThread(() => { 
						TakeListLoadingInd.IsRunning = true;
						IndStack.IsVisible = true;
					});
					break;
				case TakeListStatus.FinishedLoading:
					Device.BeginInvokeOnMainThread(() => {
						IndStack.IsVisible = false;
						TakeListLoadingInd.IsRunning = false;
					});
					break;
				default:
					break;
			}
        }

        private void OnTransportStateChanged(object sender, EventArgs e)
		{
			bool isRecording = _TakeVM.TransportState.IsRecording();

			// While recording, current and next marking is left alone here; other handlers refresh
			// it with the live recording flag.
			if (!isRecording)
			{
				TakeTable.UpdateCurrentNext(false);
			}
		}

		public void UnFocusEditors()
		{
			StickyEditor.Unfocus();
			NotesEditor.Unfocus();
			TakeEditor.Unfocus();
			ProjectEditor.Unfocus();
			SceneEditor.Unfocus();
		}

		public event EventHandler<NewTakeSelectedArgs> NewTakeSelected;
		public void OnNewTakeSelected(object sender, EventArgs args)
		{
			// Forwards the table's own selection with the handle it now holds and a false flag.
			NewTakeSelected(this, new NewTakeSelectedArgs(TakeTable.SelectedHandle, false));
		}

		private void OnTakeSelectionChanging(object sender, TakeSelectedArgs e)
		{
			// A local copy is taken because Unfocus runs the unfocus handlers, which set
			// _focusElement to null.
			VisualElement focusElement = _focusElement;
			focusElement?.Unfocus();
			var isNext = e.Take == _TakeVM.TakeList.Takes.NextTake;
			var setFocus = true;
			// The sticky field exists only on the next take, so focus returns to it only when the
			// incoming take is the next take; other focused fields get focus back if still
			// visible.
			if (focusElement == StickyEditor)
			{
				setFocus = isNext;
			}
			if ((focusElement?.IsVisible == true) && (setFocus))
			{
				focusElement?.Focus();
			}
			// Commit any track name edits still open (the row still has focus) on the rows of the
			// outgoing take before the rows are rebuilt for the new one.
			foreach (var cell in TakeTracks)
			{
				if (cell is TakeInfoRow row && row.TrackEditor.IsFocused)
				{
					row.CommitEdit();
				}
			}
		}
		private void OnTakeSelected(object sender, TakeSelectedArgs e)
		{
			// The circle button is hidden and disabled for the next take, which has not been
			// recorded; recorded takes show it coloured by their circled state.
			var isNext = e.Take == _TakeVM.TakeList.Takes.NextTake;
			TakeTable.UpdateSelected();
			if(isNext)
			{
				CircleButton.Opacity = 0;
				CircleButton.IsEnabled = false;
			}
			else
			{
				CircleButton.Opacity = 1;
				CircleButton.IsEnabled = true;
				CircleTakeUpdated(e.Take?.Circled == true);
			}
			UpdateTrackNameTable(e.Take);
            SetStickyVisable(isNext);
		}

		public event EventHandler<TakeParameterChangeArgs> SelectedTakeParameterChanged;

        private void OnFocused(object sender, FocusEventArgs e)
        {
            // The text before editing is kept so an unfocus handler can tell whether the user
            // actually changed anything.
            if (sender is Editor editor)    _PreeditText = editor.Text;
            else if (sender is Entry entry) _PreeditText = entry.Text;
            _focusElement = sender as VisualElement;
        }

        /// <summary>
        /// One shared value for all fields; it only holds the text of the field most recently
        /// focused.
        /// </summary>
        private string _PreeditText = string.Empty;
        private void OnStickyUnfocused(object sender, FocusEventArgs args)
        {
            // Unchanged text raises no event, so merely tabbing through a field does not mark the
            // take as edited.
            if (sender is Entry entry &&
                entry.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.Sticky = entry.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(_TakeVM.SelectedTake.TakeHandle, TakeParameters.Sticky));
            }
            _focusElement = null;
        }
        public void OnNotesUnfocused(object sender, FocusEventArgs e)
        {
            if (sender is Editor editor &&
                editor.Text != _PreeditText)
            {
                _TakeVM.SelectedTake.Notes = editor.Text;
                SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(_TakeVM.SelectedTake.TakeHandle, TakeParameters.Notes));
            }
            _focusElement = null;
        }
        public void OnNotesTextChanged(object sender, TextChangedEventArgs e)
        {
        }
        public void OnTakeUnfocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry)
			{
				// Numeric input is padded to two digits before comparing: "7" becomes "07", "123"
				// stays "123", and non-numeric text is kept as typed; typing "7" over "07"
				// therefore counts as unchanged.
				if (int.TryParse(entry.Text, out int _takenumber))
				{
					entry.Text = _takenumber.ToString("D2");
				}
				if (entry.Text != _PreeditText)
				{
					_TakeVM.SelectedTake.TakeNumber = entry.Text;
					SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(_TakeVM.SelectedTake.TakeHandle, TakeParameters.TakeNumber));
				}
			}
            _focusElement = null;
        }
        public void OnSceneUnfocused(object sender, FocusEventArgs e)
        {
            if (sender is Entry entry &&
				entry.Text != _PreeditText)
			{
				_TakeVM.SelectedTake.SceneName = entry.Text;
				SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(_TakeVM.SelectedTake.TakeHandle, TakeParameters.SceneName));
			}
            _focusElement = null;
        }
		public void OnProjectUnfocused(object sender, FocusEventArgs e)
		{
			if (sender is Entry entry &&
				entry.Text != _PreeditText)
			{
				_TakeVM.SelectedTake.Project = entry.Text;
				SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(_TakeVM.SelectedTake.TakeHandle, TakeParameters.Project));
			}
            _focusElement = null;
		}

        /// <summary>
        /// Dispatches on the changed parameter: circle state recolours the button, tracks rebuild
        /// the rows, and every other parameter refreshes the take's row in the table.
        /// </summary>
        public void OnTakeParameterUpdated(object sender, TakeParameterChangeArgs e)
		{
			if (sender is Take take)
			{
				if (e.TakeParameter == TakeParameters.CircleTake)
				{
					CircleTakeUpdated(take.Circled);
				}
				else if (e.TakeParameter == TakeParameters.Tracks)
				{
					UpdateTrackNameTable(take);
				}
				else
				{
					TakeTable.UpdateTakeInfo(take);
				}
			}
		}

		private void UpdateTrackNameTable(Take take)
		{
			if (take != null)
			{
				// Bit i of the bitmap marks track i as present; only indexes below the view
				// model's track name count are examined.
				UInt64 tracks = take.TracksBitmap;
				TakeTracks.Clear();
				int trackRow = 0;
				for (int i = 0; i < _TakeVM.TrackNames.Count; i++)
				{
					// For example, a bitmap of 0b101 with three track names builds rows for tracks
					// 0 and 2, leaving trackRow at 2 and the table height at 60.
					if (((1L << i) & (long)tracks) != 0)
					{
						var (Name, Group) = _TakeVM.TrackNames[i];
						var row = new TakeInfoRow(ProjectLabel.Width, (Name, Group))
						{
							TrackEditor =
							{
								Text = take.GetTrackName((byte)i),
							}
						};
						row.EditCompleted += TrackNameEdited;
						TakeTracks.Add(row);
						trackRow++;
					}
				}
                // Each track row is given 30 units of height in the channels table.
                TakeChannelsTable.HeightRequest = trackRow * 30;
			}
		}

		internal void UpdatedTracksEditable(object sender, EventArgs e)
		{
			// A hidden sticky editor stays disabled regardless of editability.
			if(StickyEditor.IsVisible)
			{
				StickyEditor.IsEnabled = _TakeVM.TakeEditable;
			}
			foreach (TakeInfoRow row in TakeTracks)
			{
				row.TrackEditor.IsEnabled = _TakeVM.TakeEditable;
			}
		}

		internal void UpdateChannelName(object sender, ChannelNameArgs args)
		{
			var handle = args.TakeHandle;
			// Updates for any take other than the selected one are ignored; the first row with the
			// matching track id is changed and the search stops.
			if (handle == _TakeVM.SelectedTake?.TakeHandle)
			{
				foreach (var row in TakeTracks)
				{
					var trackRow = (TakeInfoRow)row;
					if (args.Channel == trackRow.TrackId)
					{
						trackRow.TrackEditor.Text = args.Name;
						return;
					}
				}
			}
		}

		public event EventHandler<ChannelNameArgs> TrackNameUpdated;
		private void TrackNameEdited(object sender, EventArgs e)
		{
			if (sender is TakeInfoRow row)
			{
				// Reports the row's track id and its edited text against the selected take, tagged
				// as an actual channel name.
				TrackNameUpdated(this, new ChannelNameArgs(_TakeVM.SelectedTake.TakeHandle, row.TrackId, ChannelSettingsModel.SignalType.Channel_asActual, row.TrackEditor.Text));
			}
		}

		private bool Circled
		{
			// The circled state is read back from the button colour rather than from the model.
			get => CircleButton.BackgroundColor == Art.CHANNEL_MUTED_COLOR;
		}

		private void CircleTakeUpdated(bool circled)
		{
            // The colour change is posted to the main thread, so it may land after later code has
            // read Circled.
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

        public void CircleTakeReleased(object sender, EventArgs e)
		{
			// The press toggles the model only when the button's colour agrees with the model;
			// while they disagree, for example before a posted colour change has run, the press is
			// ignored.
			bool valuesMatch = Circled == _TakeVM.SelectedTake.Circled;
			if (valuesMatch)
			{
				_TakeVM.SelectedTake.Circled = !_TakeVM.SelectedTake.Circled;
				SelectedTakeParameterChanged(this, new TakeParameterChangeArgs(TakeTable.SelectedHandle, TakeParameters.CircleTake));
			}
		}

		public void OnTakeListCleared(object sender, int oldCount)
		{
			// After clearing, the table holds only the next take's row, which then becomes the
			// selection.
			TakeTable.ClearRows();
			TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.NextTake, -1);
			SelectTake(_TakeVM.TakeList.Takes.NextTake.TakeHandle);
		}

		internal void OnTakeListChanged(object sender, NewTakeSelectedArgs e)
		{
			// The table holds one row per take plus one for the next take, so with 3 takes 4 rows
			// are expected; a new row is added only when the count differs.
			if (TakeTable.RowCount != (uint)_TakeVM.TakeList.Takes.Takes.Count + 1)
			{
				TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.GetTakeByHandle(e.NewHandle), -1);
				TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
			}
		}

		public void OnRecordTakeUpdated(object sender, NewTakeSelectedArgs args)
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// The current take is added and selected on the main thread, with the current and
				// next marking refreshed against the live recording state.
				TakeTable.AddTakeInfoRow(_TakeVM.TakeList.Takes.CurrentTake, 1);
				TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
				SelectTake(_TakeVM.TakeList.Takes.CurrentTake.TakeHandle);
			});
		}

		public void OnTakeDeleted(object sender, TakeDeletedArgs args)
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				TakeTable.RemoveTakeByHandle(args.Handle);
				// If the deleted take was selected, selection moves to handle 0.
				if (_TakeVM.SelectedTake?.TakeHandle == args.Handle)
				{
					SelectTake(0);
				}
			});
		}

		private void SetMaxNoteLength(int max)
		{
			// The limit is applied to every NotesValidationBehavior attached to the notes editor.
			foreach (var behavior in NotesEditor.Behaviors)
			{
				if (behavior is NotesValidationBehavior noteVal)
				{
					noteVal.MaxCharacters = max;
				}
			}
		}

		private void SetStickyVisable(bool visible)
		{
			if (visible)
			{
				// With the sticky row shown, notes 115 plus sticky 35 total 150, the same height
				// the notes row takes alone when hidden.
				NotesRow.Height = 115;
				NotesFrame.Margin = 0;
				StickyRow.Height = 35;
				StickyEditor.IsEnabled = _TakeVM.TakeEditable;
				StickyEditor.IsVisible = true;
				StickyLabel.WidthRequest = ProjectLabel.Width;
				StickyLabel.MinimumWidthRequest = ProjectLabel.Width;
				// Notes are limited to 149 characters while the sticky field is shown and to 200
				// otherwise.
				SetMaxNoteLength(149);
			}
			else
			{
				NotesRow.Height = 150;
                // A negative top margin equal to the grid's row spacing pulls the notes frame over
                // the gap left by the zero-height sticky row.
                NotesFrame.Margin = new Thickness(0, -TakeInfoGrid.RowSpacing, 0, 0);
				StickyRow.Height = 0;
				StickyEditor.IsEnabled = false;
				StickyEditor.IsVisible = false;
				SetMaxNoteLength(200);
			}
		}

		private void SelectTake(uint handle)
		{
			// Listeners are told first, then the table's selection, current and next marking and
			// the sticky visibility are brought in line with the handle.
			NewTakeSelected(this, new NewTakeSelectedArgs(handle, false));
			TakeTable.SelectedHandle = handle;
			TakeTable.UpdateCurrentNext(_TakeVM.TransportState.IsRecording());
			TakeTable.UpdateSelected();
			SetStickyVisable(handle == _TakeVM.TakeList.Takes.NextTake.TakeHandle);
		}
	}
}
