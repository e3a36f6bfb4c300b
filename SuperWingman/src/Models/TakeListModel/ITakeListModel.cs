/*
 * Contract for the take list model between the device and the take list view. Device-side changes
 * reach the view as events: new or recorded takes, deletions, parameter edits, channel names, the
 * list being cleared, and loading status. View actions such as edits, playback, track name and
 * track info queries, and update speed changes come in through handler methods with event-handler
 * signatures. TakeParameters names the fields that one parameter change can target.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Commons.Music.Midi;

using SuperWingman.ViewModels;
using SuperWingman.Views;
using SuperWingman.MidiCommunication;
using SuperWingman.MidiCommunication.MidiPackets;
using SuperWingman.MidiCommunication.MidiMessageHandlers;
using TakeListView = SuperWingman.Views.TakeListView;


namespace SuperWingman.Models.TakeListModel
{
    public interface ITakeListModel
    {
        //message from model to controller
        event EventHandler<ChannelNameArgs> ChannelNameChanged;
        event EventHandler<TakeListView.NewTakeSelectedArgs> TakeListChangedByDevice;
        event EventHandler<TakeListView.NewTakeSelectedArgs> RecordTakeUpdated;
        event EventHandler<TakeListView.TakeDeletedArgs> TakeDeleted;
        event EventHandler<TakeParameterChangeArgs> TakeParameterChangedByDevice; 
        event EventHandler UpdateNextAndCurrent;
        /// <summary>
        /// Carries an int payload rather than EventArgs.
        /// </summary>
        event EventHandler<int> TakeListCleared;
        event EventHandler TakeListStatusUpdated;

        //handlers for requests from the app
        void OnTakeListChangedFromApp(object sender, EventArgs e);
        void OnTakeParameterChangedFromApp(object sender, TakeParameterChangeArgs paramArgs);
        void OnPlayTake(object sender, TakeListView.NewTakeSelectedArgs e);
        void ChannelNameUpdateRequest(object sender, ChannelNameArgs e);
        void OnRequestTrackName(object sender, TakeListView.NewTakeSelectedArgs args);
        void OnRequestSelectedTrackInfo(object sender, TakeListView.NewTakeSelectedArgs args);
        void OnUpdatedTakeRequestSpeed(object sender, TakeUpdateSpeedArgs args);

        /// <summary>
        /// The selected take is held as a uint handle, separate from the Takes collection.
        /// </summary>
        uint SelectedTakeHandle { get; set; }
        TakeList Takes { get; }
        TakeListStatus TakeListState { set; get; }
    }

    /// <summary>
    /// Two-stage load state held in TakeListState.
    /// </summary>
    public enum TakeListStatus
    {
        Loading,
        FinishedLoading
    }

    // parameters to change
    public enum TakeParameters
    {
        /// <summary>
        /// Parameter keys take implicit values from FileName = 0 to Sticky = 22.
        /// </summary>
        FileName,
        TakeNumber,
        SceneName,
        Notes,
        CircleTake,
        WildTake,
        TimecodeStart,
        TrackName,
        PlaybackTrackBitmap,
        TimecodeLength,
        Project,
        BitDepth,
        SampleRate,
        Tape,
        DateTime,
        Duration,
        FrameRate,
        FileType,
        UBits,
        Drives,
        Channels,
        Tracks,
        Sticky
    }
}
