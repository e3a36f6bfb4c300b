/*
 * Builds the mobile channel-settings panel in code and keeps it in step with one channel's data.
 * InitializeComponent creates implicit styles and a scrolling grid of setting rows, and wires each
 * control's events to the handlers below. VisualControlUpdate copies InterfaceChannelData onto the
 * controls, but only while OnScreen is true. ForceVisualUpdate repeats that refresh on a timer
 * until OnScreen turns false. User edits to the name, source and HPF are sent out through
 * ConnectionHub.Singleton.SendControl.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WingmanInterfaceItems;
using SuperWingman.Graphics;
using SuperWingman.CustomControls;
using SuperWingman.Utilities;
using SuperWingman.Meters;
using System.Linq;

namespace SuperWingman.Views.ChannelSettings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelSettingsMobile : ContentView, IMeterUpdateSink
    {
        public MeterMobile MTR {
            get { return _meter; }
            set { _meter = value; }
        }

        public Slider TrimSlide {
            get { return TrimSlider; }
            set { TrimSlider = value; }
        }

        public Slider FaderSlide {
            get { return FaderSlider; }
            set { FaderSlider = value; }
        }

        public Slider PanSlide {
            get { return PanSlider; }
            set { PanSlider = value; }
        }

        public Slider DelaySlide {
            get { return DelaySlider; }
            set { DelaySlider = value; }
        }

        public Button SourceSelection {
            get { return SourceSelectionButton; }
            set { SourceSelectionButton = value; }
        }

        public Picker Srcs {
            get { return SourcePicker; }
            set { SourcePicker = value; }
        }

        public Entry TrackName {
            get { return TrackNameEntry; }
            set { TrackNameEntry = value; }
        }

        public float SignalLevel {
            get { return _meter.SignalLevel; }
            set { _meter.SignalLevel = value; }
        }

        public float HoldLevelL {
            get { return _meter.HoldLevelL; }
            set { _meter.HoldLevelL = value; }
        }

        public float HoldLevelR {
            get { return _meter.HoldLevelR; }
            set { _meter.HoldLevelR = value; }
        }

        public string MeterNameB {
            get { return _meter.MeterName; }
            set { _meter.MeterName = value; }
        }

        bool _onScreen;
        bool _needUpdate;
        bool _velocityUpdate;
        bool _meterUpdate;
        /// <summary>
        /// Only a change from false to true raises NeedUpdate, so a panel coming back into view is
        /// flagged for a refresh; setting false or repeating true leaves NeedUpdate as it was.
        /// </summary>
        public bool OnScreen { get => _onScreen; set { if (!_onScreen && value) _needUpdate = true; _onScreen = value; } }
        public bool NeedUpdate { get => _needUpdate; set => _needUpdate = value; }
        public bool VelocityUpdate { get => _velocityUpdate; set => _velocityUpdate = value; }
        public bool HoldUpdate { get => _meterUpdate; set => _meterUpdate = value; }

        /// <summary>
        /// Row 0 has zero height, and rows 1 to 28 alternate between 50-unit control rows (odd) and
        /// 1-unit rows (even) holding a light gray FlexLayout as a divider; Trim, for example, sits
        /// on row 5 and its divider on row 6. The styles are added without keys, so they apply to
        /// every Label, Slider, Entry, Switch and Button inside this view. The source and HPF
        /// pickers start hidden and appear only when their buttons are released.
        /// </summary>
        private void InitializeComponent()
        {
            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Art.WhiteText });
            labelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            labelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            labelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5, 0, 0, 0) });

            var sliderNormal = new VisualState { Name = "Normal" };
            sliderNormal.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = Color.White });
            sliderNormal.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.White });
            sliderNormal.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            var sliderDisabled = new VisualState { Name = "Disabled" };
            sliderDisabled.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = new Color(0, 0, 0, 0) });
            sliderDisabled.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.Gray });
            sliderDisabled.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            var sliderStates = new VisualStateGroup { Name = "CommonStates" };
            sliderStates.States.Add(sliderNormal);
            sliderStates.States.Add(sliderDisabled);

            var sliderStyle = new Style(typeof(Slider));
            sliderStyle.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.White });
            sliderStyle.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            sliderStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = new VisualStateGroupList { sliderStates } });

            var entryStyle = new Style(typeof(Entry));
            entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = Art.WhiteText });

            var switchStyle = new Style(typeof(Switch));
            switchStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.ScaleXProperty, Value = 1d });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.ScaleYProperty, Value = 1d });

            var buttonDisabled = new VisualState { Name = "Disabled" };
            buttonDisabled.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Art.WhiteText });
            var buttonStates = new VisualStateGroup { Name = "CommonStates" };
            buttonStates.States.Add(buttonDisabled);

            var buttonStyle = new Style(typeof(Button));
            buttonStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = new VisualStateGroupList { buttonStates } });

            var resources = new ResourceDictionary();
            resources.Add(labelStyle);
            resources.Add(sliderStyle);
            resources.Add(entryStyle);
            resources.Add(switchStyle);
            resources.Add(buttonStyle);
            Resources = resources;

            var captionWidth = new GridLength(62);
            var valueWidth = new GridLength(75);
            var star = GridLength.Star;

            Grid NewRow(int row, bool spaced, params GridLength[] widths)
            {
                var grid = new Grid
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                if (spaced)
                    grid.ColumnSpacing = 2;
                foreach (var width in widths)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                Grid.SetRow(grid, row);
                return grid;
            }

            Label NewCaption(string text)
            {
                var label = new Label
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    HorizontalTextAlignment = TextAlignment.End,
                    Text = text
                };
                Grid.SetColumn(label, 0);
                return label;
            }

            Label NewValueLabel(string text)
            {
                var label = new Label
                {
                    Margin = new Thickness(0),
                    FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Text = text
                };
                Grid.SetColumn(label, 1);
                return label;
            }

            FlexLayout NewBorder(int row)
            {
                var border = new FlexLayout { BackgroundColor = Color.LightGray };
                Grid.SetRow(border, row);
                return border;
            }

            Switch NewToggle(Color onColor, bool isToggled)
            {
                return new Switch
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    IsToggled = isToggled,
                    OnColor = onColor,
                    ThumbColor = Color.White,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
            }

            ParentGrid = new Grid
            {
                BackgroundColor = Art.FrameBackground,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            ParentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            for (int row = 1; row <= 28; row++)
                ParentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(row % 2 == 1 ? 50 : 1) });

            // Arm button and meter
            ArmToggleRow = NewRow(1, true, captionWidth, star);
            ArmToggleRow.Margin = new Thickness(1);
            ArmToggleRow.Padding = new Thickness(0);
            ArmToggle = new Button
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BackgroundColor = Color.Black,
                CornerRadius = 0,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                Text = "Arm",
                TextColor = Art.WhiteText
            };
            Grid.SetColumn(ArmToggle, 0);
            ArmToggleRow.Children.Add(ArmToggle);
            _meter = new MeterMobile
            {
                Margin = new Thickness(0),
                BackgroundColor = Art.ChannelSettingsBackgroundColor,
                DrawNumbers = true
            };
            _meter.SetValue(MeterMobile.DrawNumbersAndLineProperty, false);
            _meter.SetValue(MeterMobile.DrawNumbersAndLineBottomProperty, true);
            _meter.HasFader = false;
            Grid.SetColumn(_meter, 1);
            ArmToggleRow.Children.Add(_meter);
            ParentGrid.Children.Add(ArmToggleRow);

            // Name
            TrackNameEntryRow = NewRow(3, true, captionWidth, valueWidth, star);
            TrackNameEntryRow.Children.Add(NewCaption("Name:"));
            TrackNameEntry = new Entry();
            Grid.SetColumn(TrackNameEntry, 1);
            Grid.SetColumnSpan(TrackNameEntry, 2);
            TrackNameEntry.Completed += ChannelNameChangedFromApp;
            TrackNameEntry.HorizontalTextAlignment = TextAlignment.Center;
            TrackNameEntry.SetBinding(Entry.TextProperty, "TrackName");
            TrackNameEntry.TextColor = Color.White;
            TrackNameEntry.Behaviors.Add(new ChannelNameEntryValidationBehavior());
            TrackNameEntryRow.Children.Add(TrackNameEntry);
            ParentGrid.Children.Add(TrackNameEntryRow);
            TrackNameEntryRowBorder = NewBorder(4);
            ParentGrid.Children.Add(TrackNameEntryRowBorder);

            // Trim
            TrimRow = NewRow(5, true, captionWidth, valueWidth, star);
            TrimRow.Children.Add(NewCaption("Trim:"));
            TrimLabel = NewValueLabel("12dB");
            TrimRow.Children.Add(TrimLabel);
            TrimSlider = new Slider { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetColumn(TrimSlider, 2);
            TrimSlider.ValueChanged += TrimMoved;
            TrimRow.Children.Add(TrimSlider);
            ParentGrid.Children.Add(TrimRow);
            TrimRowBorder = NewBorder(6);
            ParentGrid.Children.Add(TrimRowBorder);

            // Fader
            FaderRow = NewRow(7, true, captionWidth, valueWidth, star);
            FaderRow.Children.Add(NewCaption("Fader:"));
            FaderLabel = NewValueLabel("12dB");
            FaderRow.Children.Add(FaderLabel);
            FaderSlider = new Slider { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetColumn(FaderSlider, 2);
            FaderSlider.ValueChanged += FaderMoved;
            FaderRow.Children.Add(FaderSlider);
            ParentGrid.Children.Add(FaderRow);
            FaderRowBorder = NewBorder(8);
            ParentGrid.Children.Add(FaderRowBorder);

            // Pan
            PanRow = NewRow(9, false, captionWidth, valueWidth, star);
            PanRow.Children.Add(NewCaption("Pan:"));
            PanLabel = NewValueLabel("L");
            PanRow.Children.Add(PanLabel);
            PanSlider = new Slider
            {
                Minimum = 0,
                Maximum = 127,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(PanSlider, 2);
            PanSlider.ValueChanged += PanMoved;
            if (Device.RuntimePlatform == Device.iOS)
            {
                PanSlider.MinimumTrackColor = Color.FromHex("#666");
                PanSlider.MaximumTrackColor = Color.FromHex("#666");
            }
            else
            {
                PanSlider.MinimumTrackColor = Device.RuntimePlatform == Device.Android ? Color.Transparent : Color.Default;
                PanSlider.MaximumTrackColor = Color.Default;
            }
            PanRow.Children.Add(PanSlider);
            ParentGrid.Children.Add(PanRow);
            PanRowBorder = NewBorder(10);
            ParentGrid.Children.Add(PanRowBorder);

            // Mute
            MuteRow = NewRow(11, true, captionWidth, valueWidth, star);
            MuteRow.Children.Add(NewCaption("Mute:"));
            MuteToggle = NewToggle(Art.MuteButtonBG, false);
            Grid.SetColumn(MuteToggle, 2);
            MuteToggle.Toggled += MuteButtonToggled;
            MuteRow.Children.Add(MuteToggle);
            ParentGrid.Children.Add(MuteRow);
            MuteRowBorder = NewBorder(12);
            ParentGrid.Children.Add(MuteRowBorder);

            // Solo
            SoloRow = NewRow(13, true, captionWidth, valueWidth, star);
            SoloRow.Children.Add(NewCaption("PFL:"));
            SoloToggle = NewToggle(Art.ChannelSoloColor, true);
            Grid.SetColumn(SoloToggle, 2);
            SoloToggle.Toggled += SoloButtonToggled;
            SoloRow.Children.Add(SoloToggle);
            ParentGrid.Children.Add(SoloRow);
            SoloRowBorder = NewBorder(14);
            ParentGrid.Children.Add(SoloRowBorder);

            // Source and phantom power
            SourceRow = NewRow(15, true, captionWidth, valueWidth, star, star);
            SourceRow.Children.Add(NewCaption("Source:"));
            SourceSelectionButton = new Button
            {
                BackgroundColor = Art.RoutedColor,
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(SourceSelectionButton, 2);
            SourceSelectionButton.Released += SourceSelectionTapped;
            SourceSelectionButton.SetBinding(Button.TextProperty, "SourceDisplay.Name");
            SourceSelectionButton.TextColor = Color.White;
            SourceSelectionButton.VerticalOptions = LayoutOptions.Center;
            SourceRow.Children.Add(SourceSelectionButton);
            SourcePicker = new Picker
            {
                Title = "Select Source",
                IsVisible = false,
                ItemDisplayBinding = new Binding("Name")
            };
            SourcePicker.SetBinding(Picker.ItemsSourceProperty, "SelectableSourceValues");
            SourcePicker.Unfocused += SourcePickerUnFocused;
            SourcePicker.Focused += SourcePickerFocused;
            SourceRow.Children.Add(SourcePicker);
            var phantomStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetColumn(phantomStack, 3);
            PhantomVoltageLabel = new Label
            {
                FontAttributes = FontAttributes.None,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            PhantomVoltageLabel.SetBinding(Label.TextProperty, "PhantomVoltage");
            phantomStack.Children.Add(PhantomVoltageLabel);
            PhantomToggle = NewToggle(Art.ChannelSoloColor, false);
            PhantomToggle.Toggled += OnPhantomToggled;
            phantomStack.Children.Add(PhantomToggle);
            SourceRow.Children.Add(phantomStack);
            ParentGrid.Children.Add(SourceRow);
            SourceRowBorder = NewBorder(16);
            ParentGrid.Children.Add(SourceRowBorder);

            // High-pass filter
            HPFRow = NewRow(17, true, captionWidth, valueWidth, star, star);
            HPFRow.Children.Add(NewCaption("HPF:"));
            HPFTapped = new Button
            {
                BackgroundColor = Color.DimGray,
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(HPFTapped, 2);
            HPFTapped.Released += HPFSelectionTapped;
            HPFTapped.SetBinding(Button.TextProperty, "TrackName");
            HPFTapped.TextColor = Color.White;
            HPFTapped.VerticalOptions = LayoutOptions.Center;
            HPFRow.Children.Add(HPFTapped);
            HPFPicker = new Picker
            {
                Title = "Select HPF Freq",
                IsVisible = false
            };
            HPFPicker.SetBinding(Picker.ItemsSourceProperty, "HPFValues");
            HPFPicker.SetBinding(Picker.SelectedItemProperty, "HPFDisplay");
            HPFPicker.Unfocused += HPFPickerUnFocused;
            HPFRow.Children.Add(HPFPicker);
            HPFToggle = NewToggle(Art.ChannelSoloColor, false);
            Grid.SetColumn(HPFToggle, 3);
            HPFToggle.Toggled += LowCutEnableToggle;
            HPFRow.Children.Add(HPFToggle);
            ParentGrid.Children.Add(HPFRow);
            HPFRowBorder = NewBorder(18);
            ParentGrid.Children.Add(HPFRowBorder);

            // Pre/post fader
            IsoToggleRow = NewRow(19, true, captionWidth, valueWidth, star, star);
            IsoToggleRow.Children.Add(NewCaption("Iso:"));
            IsoToggle = new Button
            {
                BackgroundColor = Art.PreFadeColor,
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(IsoToggle, 2);
            IsoToggle.Pressed += IsoTapped;
            IsoToggle.Text = "Pre";
            IsoToggle.TextColor = Color.White;
            IsoToggle.VerticalOptions = LayoutOptions.Center;
            IsoToggleRow.Children.Add(IsoToggle);
            ParentGrid.Children.Add(IsoToggleRow);
            IsoToggleRowBorder = NewBorder(20);
            ParentGrid.Children.Add(IsoToggleRowBorder);

            // Delay
            DelayRow = NewRow(21, true, captionWidth, valueWidth, star);
            DelayRow.Children.Add(NewCaption("Delay:"));
            DelayLabel = new Label
            {
                FontSize = 18,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "0.0 ms"
            };
            Grid.SetColumn(DelayLabel, 1);
            DelayRow.Children.Add(DelayLabel);
            DelaySlider = new Slider
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Maximum = 500,
                Minimum = 0
            };
            Grid.SetColumn(DelaySlider, 2);
            DelaySlider.ValueChanged += DelaySliderMoved;
            DelayRow.Children.Add(DelaySlider);
            ParentGrid.Children.Add(DelayRow);
            DelayRowBorder = NewBorder(22);
            ParentGrid.Children.Add(DelayRowBorder);

            // Phase
            PhaseRow = NewRow(23, true, captionWidth, valueWidth, star);
            PhaseRow.Children.Add(NewCaption("Phase:"));
            PhaseToggle = NewToggle(Art.ChannelSoloColor, true);
            Grid.SetColumn(PhaseToggle, 2);
            PhaseToggle.Toggled += PhaseButtonToggled;
            PhaseRow.Children.Add(PhaseToggle);
            ParentGrid.Children.Add(PhaseRow);
            PhaseRowBorder = NewBorder(24);
            ParentGrid.Children.Add(PhaseRowBorder);

            // Limiter
            LimiterRow = NewRow(25, true, captionWidth, valueWidth, star);
            LimiterRow.Children.Add(NewCaption("Limiter:"));
            LimiterToggle = NewToggle(Art.ChannelSoloColor, true);
            Grid.SetColumn(LimiterToggle, 2);
            LimiterToggle.Toggled += LimiterButtonToggled;
            LimiterRow.Children.Add(LimiterToggle);
            ParentGrid.Children.Add(LimiterRow);
            LimiterRowBorder = NewBorder(26);
            ParentGrid.Children.Add(LimiterRowBorder);

            // Link
            LinkRow = NewRow(27, true, captionWidth, valueWidth, star, star);
            LinkRowLabel = NewCaption(null);
            LinkRow.Children.Add(LinkRowLabel);
            LinkToggle = new Button
            {
                CornerRadius = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(LinkToggle, 2);
            LinkToggle.Pressed += LinkTapped;
            LinkToggle.TextColor = Color.White;
            LinkToggle.VerticalOptions = LayoutOptions.Center;
            LinkRow.Children.Add(LinkToggle);
            ParentGrid.Children.Add(LinkRow);
            LinkRowBorder = NewBorder(28);
            ParentGrid.Children.Add(LinkRowBorder);

            var scroll = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Content = ParentGrid
            };

            var frame = new Frame
            {
                Margin = new Thickness(2),
                Padding = new Thickness(4, 0, 0, 0),
                BackgroundColor = Art.FrameBackground,
                CornerRadius = 5f,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = scroll
            };

            var root = new StackLayout { BackgroundColor = Art.MainBackground };
            root.Children.Add(frame);
            Content = root;
        }

        /// <summary>
        /// Runs when the Entry's Completed event fires, sending the typed text under "TrackName"
        /// and then calling SendGesture.
        /// </summary>
        void ChannelNameChangedFromApp(object sender, EventArgs e)
        {
            ConnectionHub.Singleton.SendControl("TrackName", TrackName.Text);
            ConnectionHub.Singleton.SendGesture();
        }

        void ForceVisualUpdate()
        {
            // Fires about every 33 ms (1/30 s), and returning OnScreen stops the timer once the
            // panel is marked off screen.
            Device.StartTimer(TimeSpan.FromSeconds(1.0 / 30), () =>
            {
                VisualControlUpdate();
                return OnScreen;
            });
        }

        public void VisualControlUpdate()
        {
            if (!OnScreen)
                return;

            // All control writes are queued onto the main thread, so this method can be called
            // from any thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                TrackName.Text = InterfaceChannelData.TrackName;
                TrimSlide.Value = InterfaceChannelData.Trim;
                FaderSlide.Value = InterfaceChannelData.FaderLevel;
                PanSlide.Value = InterfaceChannelData.FaderPan;
                MuteToggle.IsToggled = InterfaceChannelData.Mute;
                SoloToggle.IsToggled = InterfaceChannelData.Solo;
                HPFToggle.IsToggled = InterfaceChannelData.HPFOn;
                HPFTapped.Text = InterfaceChannelData.HPF;
                IsoToggle.BackgroundColor = InterfaceChannelData.PreFader ? Art.PreFadeColor : Art.PostFadeColor;
                IsoToggle.Text = InterfaceChannelData.PreFader ? "Pre" : "Post";
                // Converts seconds to milliseconds to match the slider's 0–500 range; for example,
                // 0.25 s becomes 250.
                DelaySlide.Value = InterfaceChannelData.DelaySeconds*1000;
                // The Phase and Limiter switches show the opposite of their stored flags.
                PhaseToggle.IsToggled = !InterfaceChannelData.Phase;
                LimiterToggle.IsToggled = !InterfaceChannelData.Limiter;
                // When the channel is linked and master parameters exist, the text names the track
                // of the first channel in the mixer.
                if (InterfaceChannelData.Linked && ConnectionHub.Singleton.CurrentMixer.MasterMixcoreParameters.Count > 0)
                    LinkToggle.Text = "Linked to " + ConnectionHub.Singleton.CurrentMixer.Channels.First().TrackName;
                else
                    LinkToggle.Text = "Not linked";

                if (InterfaceChannelData.Source != null)
                {
                    SourceSelection.Text = InterfaceChannelData.Source.Name;
                }

                PhantomToggle.IsToggled = InterfaceChannelData.Phantom;
                // Runs the phantom handler directly after setting the switch, so whatever it does
                // for a user toggle also happens on refresh.
                OnPhantomToggled(this, default);

                HPFPicker.SelectedItem = InterfaceChannelData.StringFor(ChannelCommands.HPF);
            });
        }

        /// <summary>
        /// Reveals the hidden picker and focuses it, so the picker's selection list opens.
        /// </summary>
        private void SourceSelectionTapped(object sender, EventArgs e)
        {
            SourcePicker.IsVisible = true;
            SourcePicker.Focus();
        }
        private void SourcePickerUnFocused(object sender, FocusEventArgs e)
        {
            SourcePicker.IsVisible = false;
            // Nothing is sent if the selection is null or equals the current source.
            if (SourcePicker.SelectedItem != null && InterfaceChannelData.Source != SourcePicker.SelectedItem)
            {
                InterfaceChannelData.Source = (LabelableSource)SourcePicker.SelectedItem;
                SourceSelectionButton.Text = InterfaceChannelData.Source.Name;
                ConnectionHub.Singleton.SendControl("Source", InterfaceChannelData.Source.Command);
            }
        }
        private void SourcePickerFocused(object sender, FocusEventArgs e)
        {
            SourcePicker.IsVisible = true;
        }
        private void HPFSelectionTapped(object sender, EventArgs e)
        {
            HPFPicker.IsVisible = true;
            HPFPicker.Focus();
        }
        private void HPFPickerUnFocused(object sender, FocusEventArgs e)
        {
            HPFPicker.IsVisible = false;
            // Sends the button's text under "HPFValues" every time the picker loses focus, whether
            // or not the choice changed.
            InterfaceChannelData.SetHPF(InterfaceChannelData.HPF);
            ConnectionHub.Singleton.SendControl("HPFValues", HPFTapped.Text);
        }
    }
}
