/*
 * Holds what the app knows about one discoverable or connected device. Display color, name, model
 * text and serial are Xamarin.Forms bindable properties with a two-way default binding mode, so UI
 * bound to them is notified when they change; the remaining members are ordinary auto-properties
 * that raise no notification. Assigning DeviceType stores the model ID and then rewrites ModelStr
 * from it, so the model text follows each assignment.
 */
using System;
using BluetoothLE.Core;
using Xamarin.Forms;
using SuperWingman.Models.Connection;

namespace SuperWingman.MidiCommunication
{
    /// <summary>
    /// Represents an 8 Series device which could be connected to, or already is.
    /// </summary>
    public class EightSeriesMidiDeviceInfo : BindableObject
    {
        /// <summary>
        /// Backing store for DeviceType; assign through the property, not this field, or ModelStr
        /// will not follow the change.
        /// </summary>
        private ModelID _DeviceType;

        /// <summary>
        /// Defaults are black for the color and an empty string for the three text properties.
        /// </summary>
        public static readonly BindableProperty DisplayColorProperty =
            BindableProperty.Create("DisplayColor", typeof(Color), typeof(Color), Color.Black, BindingMode.TwoWay);

        public static readonly BindableProperty DisplayNameProperty =
            BindableProperty.Create("DisplayName", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty ModelStrProperty =
            BindableProperty.Create("ModelStr", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty UnitSerialProperty =
            BindableProperty.Create("UnitSerial", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);

        /// <summary>
        /// Plain property, so changing it raises no binding notification.
        /// </summary>
        public DateTime LastSeen { get; set; }

        public Color DisplayColor
        {
            get => (Color)GetValue(DisplayColorProperty);
            set => SetValue(DisplayColorProperty, value);
        }

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        public string ModelStr
        {
            get => (string)GetValue(ModelStrProperty);
            set => SetValue(ModelStrProperty, value);
        }

        public string UnitSerial
        {
            get => (string)GetValue(UnitSerialProperty);
            set => SetValue(UnitSerialProperty, value);
        }

        public ModelID DeviceType
        {
            get
            {
                return _DeviceType;
            }
            set
            {
                _DeviceType = value;
                // Runs after the field is set, keeping ModelStr in step with each DeviceType
                // assignment.
                SetModelString(value);
            }
        }

        /// <summary>
        /// Starts at -1 until assigned; nothing here ties it to DeviceType.
        /// </summary>
        public int ModelNumber { get; set; } = -1;

        private void SetModelString(ModelID modelID)
        {
            switch (modelID)
            {
                case ModelID.Scorpio:
                    ModelStr = "Scorpio";
                    break;
                case ModelID._833:
                    ModelStr = "833";
                    break;
                case ModelID._888:
                    ModelStr = "888";
                    break;
                // Any unlisted model clears ModelStr instead of leaving the previous model's text
                // in place.
                default:
                    ModelStr = string.Empty;
                    break;
            }
        }

        public IDevice BLEDevice { get; set; }

        public bool Purge { get; set; }

        public bool AttemptingConnection { get; set; }
    }
}
