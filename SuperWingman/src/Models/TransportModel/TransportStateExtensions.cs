/*
 * Sorts TransportState values with small predicates, most of them range checks over the enum's
 * declared order, and maps each state to the coarser TransportStatus used for display.
 * ToTransportStatus handles exact states in a switch first and falls back on the predicates only
 * for everything else, giving Error when nothing matches. The file also defines the event-argument
 * classes for a raw state and for a status-plus-state pair.
 */
using System;

namespace SuperWingman.Models.TransportModel
{
    public static class TransportStateExtensions
    {
        public static bool IsStopped(this TransportState state)
        {
            return (TransportState.Stopped == state);
        }

        public static bool IsPlaying(this TransportState state)
        {
            // Playing means inside the play-or-paused range but not Paused itself.
            return (!state.IsPaused() && state.IsPlayingOrPaused());
        }

        public static bool IsPaused(this TransportState state)
        {
            return (TransportState.Paused == state);
        }

        public static bool IsPlayingOrPaused(this TransportState state)
        {
            // Relies on enum ordering: every state from PlayPending through ShuttleF16x counts, so
            // reordering TransportState changes this result.
            return (state >= TransportState.PlayPending && state <= TransportState.ShuttleF16x);
        }

        public static bool IsRecording(this TransportState state)
        {
            // The pending and stopping phases count as recording, as Record does.
            return (TransportState.Record == state || TransportState.RecordPending == state || TransportState.RecordStopping == state);
        }

        public static bool IsFastForwardOrRewind(this TransportState state)
        {
            // Range check over the enum order from PlayFor to PlayFR, so it depends on those values
            // staying contiguous.
            return (state >= TransportState.PlayFor && state <= TransportState.PlayFR);
        }

        public static bool IsFastForward(this TransportState state)
        {
            // Covers only the plain forward states; shuttle forward speeds are tested separately
            // by IsShuttleFFState.
            return (state == TransportState.PlayFF || state == TransportState.PlayFor);
        }

        public static bool IsRewind(this TransportState state)
        {
            return (state == TransportState.PlayRev || state == TransportState.PlayFR);
        }

        public static bool IsShuttleRewindState(this TransportState state)
        {
            // Includes ShuttleR1x8 at the top of the rewind shuttle range; both range tests depend on
            // the enum order.
            return (state >= TransportState.ShuttleR16x && state <= TransportState.ShuttleR1x8);
        }

        public static bool IsShuttleFFState(this TransportState state)
        {
            return (state >= TransportState.ShuttleF1x8 && state <= TransportState.ShuttleF16x);
        }

        /// <summary>
        /// The explicit cases are matched before the range tests in default, so they take priority.
        /// RecordPending and Record share the Record status, so the display cannot tell them apart.
        /// </summary>
        public static TransportStatus ToTransportStatus(this TransportState state)
        {
            // Error stays as the result for any state no branch claims, and ScorpioTransportModel
            // does not apply Error to its display.
            TransportStatus status = TransportStatus.Error;
            switch (state)
            {
                case TransportState.Stopped:
                    status = TransportStatus.Stop;
                    break;
                case TransportState.Paused:
                    status = TransportStatus.Pause;
                    break;
                case TransportState.PlayPending:
                    status = TransportStatus.PlayPending;
                    break;
                case TransportState.Play:
                    status = TransportStatus.Play;
                    break;
                case TransportState.PlayStopPending:
                    status = TransportStatus.PlayStopPending;
                    break;
                case TransportState.RecordPending:
                case TransportState.Record:
                    status = TransportStatus.Record;
                    break;
                case TransportState.RecordStopping:
                    status = TransportStatus.RecordClose;
                    break;
                case TransportState.Shuttle0x:
                    status = TransportStatus.Shuttle0;
                    break;
                default:
                    // Fast-forward is tested before rewind. Shuttle rewind speeds map with plain
                    // rewind, and shuttle forward speeds map with fast-forward.
                    if (state.IsFastForward())
                    {
                        status = TransportStatus.FastForward;
                    }
                    else if (state.IsRewind() || state.IsShuttleRewindState())
                    {
                        status = TransportStatus.Rewind;
                    }
                    else if (state.IsShuttleFFState())
                    {
                        status = TransportStatus.FastForward;
                    }
                    break;
            }
            return status;
        }
    }

    /// <summary>
    /// Carries the raw state from the controller, before any mapping to a display status.
    /// </summary>
    public class TransportStateChangedEventArgs : EventArgs
    {
        public TransportStateChangedEventArgs(TransportState state)
        {
            this.State = state;
        }

        public TransportState State { get; }
    }

    public class TransportStatusArgs : EventArgs
    {
        /// <summary>
        /// State defaults to Invalid, so status-only updates such as the steady display change
        /// carry no real state.
        /// </summary>
        public TransportStatusArgs(TransportStatus status, TransportState state = TransportState.Invalid)
        {
            TransportStatus = status;
            TransportState = state;
        }

        public TransportStatus TransportStatus { get; }

        public TransportState TransportState { get; }
    }
}
