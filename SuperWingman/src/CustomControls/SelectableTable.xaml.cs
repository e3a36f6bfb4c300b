/*
 * Shows one TakeRow per take in TableContents and turns each row's tap, info and play events into
 * table-level events, storing that row's TakeHandle in SelectedHandle before raising them. Callers
 * add, insert, clear and remove rows, then call UpdateSelected, UpdateCurrentNext or
 * UpdateTrackPlayOrStop. These methods set flags on the rows and make each row redraw through
 * UpdateRowState, passing whether transport is stopped. A play handle saved on the last play press
 * decides which row shows as playing. Adding, inserting, clearing and removing rows share one lock
 * object.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models;
using SuperWingman.Models.TransportModel;

using SuperWingman.ViewModels;
using SuperWingman.Views.TakeListView;
using SuperWingman.Graphics;
using TakeListModel = SuperWingman.Models.TakeListModel;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectableTable : TableView
    {
        /// <summary>
        /// Set to empty delegates, so they can be raised without a null check even when nothing
        /// subscribes.
        /// </summary>
        public event EventHandler NewTakeSelected = delegate { };
        public event EventHandler NewTakeInfoSelected = delegate { };
        public event EventHandler NewTakePlaySelected = delegate { };

        public SelectableTable()
        {
            InitializeComponent();
        }

        public TakeListViewModel ViewModel { get; set; }

        /// <summary>
        /// Counts as stopped when no ViewModel is set, so rows can still be drawn before one is
        /// assigned.
        /// </summary>
        bool IsStopped
        {
            get
            {
                var isStopped = true;
                if (ViewModel != null)
                {
                    isStopped = ViewModel.TransportState.IsStopped();
                }
                return isStopped;
            }
        }

        /// <summary>
        /// An index of -1, or one equal to the row count, appends; an index from 0 to Count-1
        /// inserts before that row; any other index adds nothing. With 3 rows, index 3 appends,
        /// index 1 inserts the row in second place, and index 5 is ignored.
        /// </summary>
        public void AddTakeInfoRow(TakeListModel.Take take, int index = -1)
        {
            // Append to the end
            if (index == -1 || index == TableContents.Count)
            {
                var newRow = new TakeRow(take);

                // The row's events are wired to the handlers below, so the table can report which
                // take was acted on.
                newRow.NewTakeSelected += OnCellTapped;
                newRow.NewTakeInfoSelected += OnCellImageButtonReleased;
                newRow.NewTakePlaySelected += OnCellPlayImageButtonReleased;

                lock (_lockObject)
                {
                    TableContents.Add(newRow);
                }
            }
            // Insert in the middle
            else if (index >= 0 && index < TableContents.Count)
            {
                var newRow = new TakeRow(take);

                newRow.NewTakeSelected += OnCellTapped;
                newRow.NewTakeInfoSelected += OnCellImageButtonReleased;
                newRow.NewTakePlaySelected += OnCellPlayImageButtonReleased;

                lock (_lockObject)
                {
                    TableContents.Insert(index, newRow);
                }
            }
        }

        public uint RowCount { get { return (uint)TableContents.Count; } }

        /// <summary>
        /// Handle of the take last tapped, or whose info or play button was last released;
        /// subscribers read it when an event fires.
        /// </summary>
        public uint SelectedHandle { get; set; }

        
        public void OnCellTapped(object sender, EventArgs args)
        {
            var newSel = sender as TakeRow;
            if (newSel != null)
            {
                SelectedHandle = newSel.TakeHandle;
                NewTakeSelected(this, new EventArgs());
            }
        }

        void OnCellImageButtonReleased(object sender, EventArgs args)
        {
            var newSel = sender as TakeRow;
            if (newSel != null)
            {
                SelectedHandle = newSel.TakeHandle;
                NewTakeInfoSelected(this, new EventArgs());
            }
        }

        /// <summary>
        /// Handle of the take whose play button was last released; it is reset to 0 when playback
        /// stops or when that row is removed.
        /// </summary>
        uint _playHandle = 0;
        /// <summary>
        /// Guards adding, inserting, clearing and removing rows in TableContents.
        /// </summary>
        object _lockObject = new object();

        void OnCellPlayImageButtonReleased(object sender, EventArgs args)
        {
            var newSel = sender as TakeRow;
            if (newSel != null)
            {
                SelectedHandle = newSel.TakeHandle;
                // Unlike the other handlers, this one also stores the handle that
                // UpdateTrackPlayOrStop compares rows against.
                _playHandle = newSel.TakeHandle;
                NewTakePlaySelected(this, new EventArgs());
            }
        }



        /// <summary>
        /// Marks only the rows whose handle equals SelectedHandle as selected and redraws every
        /// row; the foreach casts each row to TakeRow.
        /// </summary>
        public void UpdateSelected()
        {
            foreach (TakeRow child in TableContents)
            {
                if (child.TakeHandle == SelectedHandle)
                {
                    child.IsSelected = true;
                }
                else
                {
                    child.IsSelected = false;
                }
                child.UpdateRowState(IsStopped);
            }
        }



        internal void ClearRows()
        {
            lock(_lockObject)
            {
                TableContents.Clear();
            }
        }

        internal void UpdateCurrentNext(bool isRec = false)
        {
            // Rows are ordered with the next take first, then the current take, then older takes;
            // only the current row gets the recording flag.
            for (var i = 0; i < TableContents.Count; i++)
            {
                var cell = TableContents[i] as TakeRow;
                if (cell != null)
                {
                    if (i == 0)
                    {
                        // The next row comes first
                        cell.IsNext = true;
                    }
                    else if (i == 1)
                    {
                        // The current row comes second
                        cell.IsCurrent = true;
                        cell.IsRecording = isRec;
                    }
                    else
                    {
                        // From index 2 on, both flags are cleared, so a row that has moved down
                        // loses its next or current mark.
                        cell.IsNext = false;
                        cell.IsCurrent = false;
                    }
                    cell.UpdateRowState(IsStopped);
                }
            }
        }

        /// <summary>
        /// When isPlaying is false, the play handle is cleared to 0 and every row shows as not
        /// playing; when it is true, only rows matching the saved play handle are marked playing.
        /// </summary>
        internal void UpdateTrackPlayOrStop(bool isPlaying = false)
        {
            // ToList takes a copy, so the loop walks a snapshot of the rows.
            foreach (TakeRow child in TableContents.ToList())
            {
                child.IsPlaying = false;
                if (!isPlaying) _playHandle = 0;
                if (child.TakeHandle == _playHandle)
                {
                    child.IsPlaying = isPlaying;
                }
                child.UpdateRowState(IsStopped);
            }
            
        }

        public void UpdateTakeInfo(TakeListModel.Take newTakeInfo)
        {
            // Rows are matched by TakeHandle, and each matching row gets the new notes, filename
            // and start timecode.
            foreach (TakeRow child in TableContents.ToList())
            {
                if (child.TakeHandle == newTakeInfo.TakeHandle)
                {
                    child.TakeNotesText = newTakeInfo.Notes;
                    child.TakeText = newTakeInfo.Filename;
                    child.TakeTimeText = newTakeInfo.TimecodeStart;
                }
            }
        }

        public void RemoveTakeByHandle(uint handle)
        {
            lock (_lockObject)
            {
                TakeRow takeRow = null;
                // Only the first row with the given handle is removed.
                foreach (TakeRow child in TableContents.ToList())
                {
                    if (child.TakeHandle == handle)
                    {
                        takeRow = child;
                        break;
                    }
                }
                if (takeRow != null)
                {
                    // Clearing the play handle with its row means the removed take no longer
                    // counts as playing.
                    if (takeRow.TakeHandle == _playHandle)
                    {
                        _playHandle = 0;
                    }
                    TableContents.Remove(takeRow);
                    // Asks the table to measure itself again now that a row is gone.
                    this.InvalidateMeasure();
                }
            }
        }
    }
}
