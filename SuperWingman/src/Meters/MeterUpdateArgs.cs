/*
 * Carries one meter reading per signal in an event payload. MeterUpdateArgs allocates an array of
 * MeterUpdateInfo entries, tags each with its signal and signal type, and the level fields are
 * then filled and handed to listeners.
 */
using SuperWingman.Models;
using System;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Meters
{
    public struct MeterUpdateInfo
    {
        /// <summary>
        /// Top of the meter scale; the RMS, Peak and AutoMix setters cap their values here.
        /// </summary>
        public const byte MAX_METER_VALUE = 0xFF;
        byte _rms;
        byte _peak;
        byte _automix;
        public bool PreFadeLimited, PostFadeLimited, Clipped;
        public byte RMS
        {
            get { return _rms; }
            set { _rms = Math.Min(value, MAX_METER_VALUE); }
        }

        public byte Peak
        {
            get { return _peak; }
            set { _peak = Math.Min(value, MAX_METER_VALUE); }
        }

        public byte AutoMix
        {
            get { return _automix; }
            set { _automix = Math.Min(value, MAX_METER_VALUE); }
        }

        public MeterUpdateInfo(EightSeriesSignals Channel, ChannelSettingsModel.SignalType signalType)
        {
            _rms = 0;
            _peak = 0;
            _automix = 0;
            PreFadeLimited = PostFadeLimited = Clipped = false;
            this.Channel = Channel;
            this.SignalType = signalType;
        }

        public ChannelSettingsModel.SignalType SignalType { get; set; }
        public EightSeriesSignals Channel { get; set; } 
    }

    public class MeterUpdateArgs : EventArgs
    {
        public MeterUpdateArgs(int validMeters)
        {
            ChannelMeters = new MeterUpdateInfo[validMeters];

            // Entry i gets the signal whose value is i, so the array index doubles as the signal.
            // The byte cast wraps, so an index of 256 would tag signal 0.
            for (int i = 0; i < ChannelMeters.Length; ++i)
                ChannelMeters[ i ] = new MeterUpdateInfo( (EightSeriesSignals) (byte) i, ChannelSettingsModel.SignalType.Reusable_asActual);
        }

        public MeterUpdateInfo[] ChannelMeters { get; set; }
    }
}
