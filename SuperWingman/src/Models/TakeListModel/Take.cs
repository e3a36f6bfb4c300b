/*
 * Holds one take's parameters as text keyed by TakeParameters, each with an Updated flag, plus
 * names keyed by track number. The list model writes device values through SetPropertyValue and
 * SetTrackName and reads the flags through GetUpdateValue and GetTrackUpdatedValue to decide what
 * still has to be requested. The named properties are views over the same dictionary, a few of
 * them writable.
 */
using System;
using System.Collections.Generic;
using SuperWingman.Utilities;

namespace SuperWingman.Models.TakeListModel
{
    public class Take
    {
        /// <summary>
        /// SetTrackName refuses track numbers at or above this; AddTrack accepts any.
        /// </summary>
        private readonly int _MaxTrackCount;
        private ulong _TracksBitmap;
        /// <summary>
        /// Becomes true on the first bitmap set, and is what GetUpdateValue reports for Tracks.
        /// </summary>
        private bool _TracksSet;
        public readonly Dictionary<TakeParameters, TakeParameterValue> Parameters;
        /// <summary>
        /// One entry per track the take has; its count is ChannelCount.
        /// </summary>
        private Dictionary<byte, TakeParameterValue> TrackNames { get; set; } = new Dictionary<byte, TakeParameterValue>();

        public Take(uint handle, int maxTrackCount)
        {
            TakeHandle = handle;
            Parameters = new Dictionary<TakeParameters, TakeParameterValue>();

            // Every enum value gets an entry, so the ContainsKey checks below fail only for values
            // outside the enum.
            foreach (TakeParameters p in Enum.GetValues(typeof(TakeParameters)))
            {
                Parameters.Add(p, new TakeParameterValue());
            }

            _MaxTrackCount = maxTrackCount;
        }

        public string Filename => Parameters[TakeParameters.FileName].ParameterValue;
        public string SceneName { get => Parameters[TakeParameters.SceneName].ParameterValue;
            set => Parameters[TakeParameters.SceneName].ParameterValue = value;
        }
        public string Notes { get => Parameters[TakeParameters.Notes].ParameterValue;
            set => Parameters[TakeParameters.Notes].ParameterValue = value;
        }
        public string TakeNumber { get => Parameters[TakeParameters.TakeNumber].ParameterValue;
            set => Parameters[TakeParameters.TakeNumber].ParameterValue = value;
        }
        public string Project { get => Parameters[TakeParameters.Project].ParameterValue;
            set => Parameters[TakeParameters.Project].ParameterValue = value;
        }
        public string Sticky { get => Parameters[TakeParameters.Sticky].ParameterValue;
            set => Parameters[TakeParameters.Sticky].ParameterValue = value;
        }
        /// <summary>
        /// Compares against lower-case "true", the form written both here and by the list model.
        /// </summary>
        public bool Circled { get => Parameters[TakeParameters.CircleTake].ParameterValue == "true";
            set => Parameters[TakeParameters.CircleTake].ParameterValue = value.ToString().ToLower();
        }
        public string TimecodeStart => Parameters[TakeParameters.TimecodeStart].ParameterValue;
        public string UBits => Parameters[TakeParameters.UBits].ParameterValue;
        public string FrameRate => Parameters[TakeParameters.FrameRate].ParameterValue;
        public string Duration => Parameters[TakeParameters.Duration].ParameterValue;
        public string Media => Parameters[TakeParameters.Drives].ParameterValue;
        public string Folder => Parameters[TakeParameters.Tape].ParameterValue;
        /// <summary>
        /// Filled only by SetPropertyValue(DateTime), and null until then.
        /// </summary>
        public string Date { get; private set; }
        public string Time { get; private set; }
        public string SampleRate => Parameters[TakeParameters.SampleRate].ParameterValue;
        public string BitDepth => Parameters[TakeParameters.BitDepth].ParameterValue;

        /// <summary>
        /// Track count followed by the file-type text: 8 tracks with "(Poly)" give "8(Poly)";
        /// handle 0 always gives an empty string.
        /// </summary>
        public string Channels
        {
            get
            {
                if (TakeHandle != 0)
                {
                    return string.Format("{0}{1}", ChannelCount, Parameters[TakeParameters.FileType].ParameterValue);
                }
                else
                {
                    return "";
                }
            }
        }

        public uint TakeHandle { get; }
        public int ChannelCount => TrackNames.Count;
        public ulong TracksBitmap { get => _TracksBitmap;
            set
            {
                _TracksBitmap = value;
                _TracksSet = true;
            } 
        }

        public void AddTrack(byte track)
        {
            if (TrackNames.ContainsKey(track)) { return; }

            TrackNames.Add(track, new TakeParameterValue());
        }

        /// <summary>
        /// A null name or out-of-range track changes nothing; otherwise the slot is created if
        /// needed and marked updated.
        /// </summary>
        public void SetTrackName(byte track, string name)
        {
            if (name == null)
            {
                return;
            }

            if (track >= _MaxTrackCount)
            {
                return;
            }

            AddTrack(track);
            TrackNames[track].ParameterValue = name;
            TrackNames[track].Updated = true;
        }

        public string GetTrackName(byte track)
        {
            if (TrackNames.ContainsKey(track))
            {
                return TrackNames[track].ParameterValue;
            }
            else
            {
                Console.WriteLine("Tried to get null track name");
                return null;
            }
        }

        /// <summary>
        /// Returns true for a track with no slot, so callers never request a name for it.
        /// </summary>
        public bool GetTrackUpdatedValue(byte track)
        {
            if (!TrackNames.ContainsKey(track))
            {
                return true;
            }

            return TrackNames[track].Updated;
        }

        public string GetPropertyValue(TakeParameters param)
        {
            if (Parameters.ContainsKey(param))
            {
                return Parameters[param].ParameterValue;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Date and Time use fixed formats, while the stored parameter uses DateTime's default,
        /// culture-dependent text.
        /// </summary>
        public void SetPropertyValue(DateTime dateTime)
        {
            Date = dateTime.ToString("MM/dd/yy");
            Time = dateTime.ToString("HH:mm");
            Parameters[TakeParameters.DateTime].ParameterValue = dateTime.ToString();
            Parameters[TakeParameters.DateTime].Updated = true;
        }

        public void SetPropertyValue(TakeParameters param, string newValue)
        {
            if (Parameters.ContainsKey(param))
            {
                Parameters[param].ParameterValue = newValue;
                Parameters[param].Updated = true;
            }
        }

        /// <summary>
        /// Any key not in Parameters reports true, which makes MakeTakeRequest leave it out.
        /// </summary>
        internal bool GetUpdateValue(TakeParameters value)
        {
            if (value == TakeParameters.Tracks)
            {
                return _TracksSet;
            }

            return !Parameters.ContainsKey(value) ? true : Parameters[value].Updated;
        }
    }
}
