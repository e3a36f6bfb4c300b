/*
 * Event arguments for a power-status snapshot: flags, remaining time and percent, voltage, a
 * quality enum and a source name. Parse fills an instance from a JSON token and sets IsReal to
 * true, while a default-constructed instance keeps IsReal false.
 */
using System;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;

namespace SuperWingman.Models.UnitSettingsModel
{
    public class EightSeriesPowerStatusArgs : EventArgs
    {
        public EightSeriesPowerStatusArgs()
        {
        }

        public bool IsReal { get; set; }

        public bool IsSmartBattery { get; set; }

        public int TimeRemaining { get; set; }

        public int PercentRemaining { get; set; }

        public double Voltage { get; set; }

        public EightSeriesPowerQuality Quality { get; set; }

        public String PowerSource { get; set; }

        /// <summary>
        /// Reads the keys charging, smart, percent, remain, qual, voltage and name in turn. If any
        /// read or conversion throws, the exception is reported through App Center Crashes and null
        /// is returned, so callers must handle null.
        /// </summary>
        internal static EightSeriesPowerStatusArgs Parse( JToken token )
        {
            try
            {
                bool charging = token["charging"].Value<bool>();
                bool smart = token["smart"].Value<bool>();
                int percent = token["percent"].Value<int>();
                int remain = token["remain"].Value<int>();
                // The int is cast straight to the enum, so a number with no named member is kept
                // without error.
                EightSeriesPowerQuality quality = (EightSeriesPowerQuality)token["qual"].Value<int>();
                double voltage = token["voltage"].Value<double>();
                String name = token["name"].Value<string>();

                return new EightSeriesPowerStatusArgs
                {
                    IsReal = true,
                    IsSmartBattery = smart,
                    PercentRemaining = percent,
                    PowerSource = name,
                    Quality = quality,
                    TimeRemaining = remain,
                    Voltage = voltage
                };
            }
            catch( Exception e )
            {
                Crashes.TrackError( e );
            }
            return null;
        }
    }
}
