/*
 * Holds the bindable data for one routing element: its name, short name, input source, destination
 * group and background colour, plus a signal and index kept as plain properties. Name is the only
 * property with logic, turning null into an empty string and cutting text to a per-instance
 * maximum fixed in the constructor. ShowSettings passes this element, with its DestinationGroup
 * and Signal, to the main page's ShowSettingsFromRouting.
 */
using System;
using Xamarin.Forms;
using SuperWingman.Views.Routing;
using SuperWingman.Models;
using SuperWingman.Models.ChannelSettingsModel;
using SuperWingman.MidiCommunication;
using SuperWingman.Graphics;

namespace SuperWingman.ViewModels.Routing
{
    public class RoutingElementViewModel : BindableObject
    {
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);
        public static readonly BindableProperty ShortNameProperty = BindableProperty.Create("ShortName", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);
        public static readonly BindableProperty InputSourceProperty = BindableProperty.Create("InputSource", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);
        public static readonly BindableProperty DestinationGroupProperty = BindableProperty.Create("DestinationGroup", typeof(RoutingGroups), typeof(RoutingViewModel), null, BindingMode.TwoWay);

        /// <summary>
        /// Maximum Name length, 10 unless the constructor is given a value; zero or less turns
        /// truncation off in the Name setter.
        /// </summary>
        private int _maxNameLength = 10;
        public RoutingElementViewModel(int? maxNameLength = null)
        {
            // Null keeps the default of 10, so the parameterless call and an explicit null behave
            // the same.
            if (maxNameLength != null)
            {
                _maxNameLength = (int)maxNameLength;
            }
        }

        //Name/ShortName
        public string Name
        {
            get
            {
                return (string)GetValue(NameProperty);
            }
            set
            {
                // Null is stored as an empty string, so the Length check below never sees null and
                // the getter never returns null.
                if (value == null) { value = string.Empty; }
                // With the default limit of 10, "Microphone1" (11 characters) is stored as
                // "Microphone"; with a limit of 0 it is kept whole.
                if (_maxNameLength > 0 && value.Length > _maxNameLength)
                {
                    //truncate name to the max allowed name length if it's too long
                    value = value.Substring(0, _maxNameLength);
                }
                SetValue(NameProperty, value);
            }
        }
        public string ShortName
        {
            get
            {
                return (string)GetValue(ShortNameProperty);
            }
            set
            {
                SetValue(ShortNameProperty, value);
            }
        }

        //Input source name
        public string InputSource
        {
            get
            {
                return (string)GetValue(InputSourceProperty);
            }
            set
            {
                SetValue(InputSourceProperty, value);
            }
        }

        //Destination Group - AnalogOut, DigitalOut, USB etc...
        public RoutingGroups DestinationGroup
        {
            get
            {
                return (RoutingGroups)GetValue(DestinationGroupProperty);
            }
            set
            {
                SetValue(DestinationGroupProperty, value);
            }
        }

        /// <summary>
        /// Plain auto-properties that raise no change notification; NumChannels and -1 are held
        /// until a caller assigns real values.
        /// </summary>
        public EightSeriesSignals Signal { get; set; } = EightSeriesSignals.NumChannels;
        public int Index { get; set; } = -1;

        /// <summary>
        /// Every new element starts with Art.NotRoutedColor until something sets BackgroundColor.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create("BackgroundColor", typeof(Color), typeof(RoutingViewModel), Art.NotRoutedColor, BindingMode.TwoWay);
        public Color BackgroundColor
        {
            get
            {
                return (Color)GetValue(BackgroundColorProperty);
            }
            set
            {
                SetValue(BackgroundColorProperty, value);
            }
        }

        /// <summary>
        /// Does nothing unless the running application is an App whose MainPage is a MainPage; the
        /// destination group and signal are read at call time, not when the element was built.
        /// </summary>
        public void ShowSettings()
        {
            App app = Application.Current as App;
            if (app != null)
            {
                MainPage mp = app.MainPage as MainPage;
                if (mp != null)
                {
                    mp.ShowSettingsFromRouting(this, new ShowSettingsFromRoutingArg(DestinationGroup, Signal));
                }
            }
        }
    }
}
