/*
 * Keys for on-screen unit status items, from drive times to sync, power and the current filename,
 * with Unknown as a catch-all.
 */
using Xamarin.Forms;

namespace SuperWingman.Models.UnitSettingsModel {
    /// <summary>
    /// Values tied to XAML representations
    /// </summary>
    public enum DisplayedUnitSettings {
        SSDTime,
        SD1Time,
        SD2Time,
        USBTime,
        FrameRate,
        SampleRate,
        BitDepth,
        Sync,
        Power,
        CurrentFilename,
        Unknown,
    }
}
