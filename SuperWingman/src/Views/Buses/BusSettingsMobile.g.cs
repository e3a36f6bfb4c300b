namespace SuperWingman.Views.Buses
{
    using SuperWingman.Graphics;
    using SuperWingman.DrawingComponents;
    using SuperWingman.CustomControls;
    using SuperWingman.Enums;
    using SuperWingman.Midi;
    using SuperWingman.Devices;
    using System.Diagnostics;
    using SkiaSharp;
    using SuperWingman.Meters;
    using Xamarin.Forms;
    
    
    public partial class BusSettingsMobile : Xamarin.Forms.ContentView, SuperWingman.Meters.IMeterUpdateSink
    {
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();

            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Art.WhiteText });
            labelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            labelStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            labelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5, 0, 0, 0) });
            resources.Add(labelStyle);

            var sliderStyle = new Style(typeof(Slider));
            sliderStyle.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.White });
            sliderStyle.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            var normalState = new VisualState { Name = "Normal" };
            normalState.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = Color.White });
            normalState.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.White });
            normalState.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            commonStates.States.Add(normalState);
            var disabledState = new VisualState { Name = "Disabled" };
            disabledState.Setters.Add(new Setter { Property = Slider.ThumbColorProperty, Value = new Color(0, 0, 0, 0) });
            disabledState.Setters.Add(new Setter { Property = Slider.MinimumTrackColorProperty, Value = Color.Gray });
            disabledState.Setters.Add(new Setter { Property = Slider.MaximumTrackColorProperty, Value = Color.Gray });
            commonStates.States.Add(disabledState);
            var visualStateGroups = new VisualStateGroupList();
            visualStateGroups.Add(commonStates);
            sliderStyle.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = visualStateGroups });
            resources.Add(sliderStyle);

            var entryStyle = new Style(typeof(Entry));
            entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = Art.WhiteText });
            resources.Add(entryStyle);

            var switchStyle = new Style(typeof(Switch));
            switchStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.ScaleXProperty, Value = 1d });
            switchStyle.Setters.Add(new Setter { Property = VisualElement.ScaleYProperty, Value = 1d });
            resources.Add(switchStyle);

            Resources = resources;

            var mainLayout = new StackLayout { BackgroundColor = Art.MainBackground };

            // Routing panel
            RoutingFrame = new Frame
            {
                Margin = new Thickness(2),
                Padding = new Thickness(4, 0, 0, 0),
                BackgroundColor = Art.FrameBackground,
                CornerRadius = 5f,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var routingStack = new StackLayout();

            var closeButton = new Button
            {
                Margin = new Thickness(10, 5, 10, 0),
                BackgroundColor = Art.GeneralButtonBackgroundColor,
                Text = "Close",
                TextColor = Color.White
            };
            closeButton.Pressed += HideRoutingMatrix;
            routingStack.Children.Add(closeButton);

            var routingGrid = new Grid();
            routingGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
            IsoRow = new RowDefinition { Height = GridLength.Auto };
            routingGrid.RowDefinitions.Add(IsoRow);
            BusRow = new RowDefinition { Height = GridLength.Auto };
            routingGrid.RowDefinitions.Add(BusRow);
            ComRow = new RowDefinition { Height = GridLength.Auto };
            routingGrid.RowDefinitions.Add(ComRow);
            ReturnRow = new RowDefinition { Height = GridLength.Auto };
            routingGrid.RowDefinitions.Add(ReturnRow);
            routingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            routingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var sourceLabel = new Label { Text = "Source" };
            Grid.SetRow(sourceLabel, 0);
            Grid.SetColumn(sourceLabel, 1);
            routingGrid.Children.Add(sourceLabel);

            void AddRoutingSection(Label caption, FlexLayout sectionLayout, int row)
            {
                Grid.SetRow(caption, row);
                Grid.SetColumn(caption, 0);
                caption.Padding = new Thickness(0, 10, 0, 0);
                caption.HorizontalTextAlignment = TextAlignment.Start;
                caption.VerticalTextAlignment = TextAlignment.Start;
                routingGrid.Children.Add(caption);

                var holder = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start
                };
                Grid.SetRow(holder, row);
                Grid.SetColumn(holder, 1);
                sectionLayout.AlignItems = FlexAlignItems.Start;
                sectionLayout.JustifyContent = FlexJustify.Start;
                sectionLayout.Wrap = FlexWrap.Wrap;
                holder.Children.Add(sectionLayout);
                routingGrid.Children.Add(holder);
            }

            IsoLayout = new FlexLayout();
            AddRoutingSection(new Label { Text = "ISO" }, IsoLayout, 1);
            BusLabel = new Label { Text = "Bus" };
            BusLayout = new FlexLayout();
            AddRoutingSection(BusLabel, BusLayout, 2);
            ComLabel = new Label { Text = "Com" };
            ComLayout = new FlexLayout();
            AddRoutingSection(ComLabel, ComLayout, 3);
            ReturnLabel = new Label { FontSize = 12, Text = "Return" };
            ReturnLayout = new FlexLayout();
            AddRoutingSection(ReturnLabel, ReturnLayout, 4);

            routingStack.Children.Add(routingGrid);
            RoutingFrame.Content = new ScrollView { Content = routingStack };
            mainLayout.Children.Add(RoutingFrame);

            // Settings panel
            SettingsFrame = new Frame
            {
                Margin = new Thickness(2),
                Padding = new Thickness(4, 0, 0, 0),
                BackgroundColor = Art.FrameBackground,
                CornerRadius = 5f,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            ParentGrid = new Grid
            {
                BackgroundColor = Art.FrameBackground,
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            RowDefinition AddParentRow(double height)
            {
                var definition = new RowDefinition { Height = new GridLength(height) };
                ParentGrid.RowDefinitions.Add(definition);
                return definition;
            }

            for (int i = 0; i < 5; i++)
            {
                AddParentRow(50);
                AddParentRow(1);
            }
            SoloZone = AddParentRow(50);
            SoloZoneBorder = AddParentRow(1);
            KillRow = AddParentRow(0);
            LinkZone = AddParentRow(50);
            LinkZoneBorder = AddParentRow(1);
            RecordMute = AddParentRow(50);
            RecordMuteLine = AddParentRow(1);
            StopMute = AddParentRow(50);
            StopMuteLine = AddParentRow(1);
            PlayMute = AddParentRow(50);
            PlayMuteLine = AddParentRow(1);
            AddParentRow(50);

            void SetupSettingRow(Grid rowGrid, int row, double firstColumnWidth)
            {
                Grid.SetRow(rowGrid, row);
                rowGrid.ColumnSpacing = 2;
                rowGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
                rowGrid.VerticalOptions = LayoutOptions.FillAndExpand;
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(firstColumnWidth) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(75) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }

            Label CreateCaption()
            {
                var caption = new Label
                {
                    Margin = new Thickness(2, 0, 0, 0),
                    HorizontalTextAlignment = TextAlignment.End
                };
                Grid.SetColumn(caption, 0);
                return caption;
            }

            void SetupToggle(Switch toggle, Color onColor)
            {
                Grid.SetColumn(toggle, 2);
                toggle.HorizontalOptions = LayoutOptions.EndAndExpand;
                toggle.OnColor = onColor;
                toggle.ThumbColor = Color.White;
                toggle.VerticalOptions = LayoutOptions.CenterAndExpand;
            }

            FlexLayout AddBorder(int row, Color color)
            {
                var border = new FlexLayout { BackgroundColor = color };
                Grid.SetRow(border, row);
                ParentGrid.Children.Add(border);
                return border;
            }

            // Top row: arm button and meter
            TopRow = new Grid
            {
                Margin = new Thickness(1),
                Padding = new Thickness(0),
                ColumnSpacing = 2,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(TopRow, 0);
            TopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            TopRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            ArmToggle = new Button
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BackgroundColor = Color.Black,
                CornerRadius = 0,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
                Text = "Arm"
            };
            Grid.SetColumn(ArmToggle, 0);
            ArmToggle.Pressed += ToggleArmButton;
            ArmToggle.TextColor = Art.WhiteText;
            TopRow.Children.Add(ArmToggle);

            _meter = new MeterMobile
            {
                Margin = new Thickness(0),
                BackgroundColor = Art.ChannelSettingsBackgroundColor
            };
            Grid.SetColumn(_meter, 1);
            _meter.DrawNumbers = true;
            _meter.SetValue(MeterMobile.DrawNumbersAndLineProperty, false);
            _meter.SetValue(MeterMobile.DrawNumbersAndLineBottomProperty, true);
            _meter.HasFader = false;
            TopRow.Children.Add(_meter);
            ParentGrid.Children.Add(TopRow);

            TopRowBorder = AddBorder(1, Color.Transparent);

            // Name
            NameRow = new Grid();
            SetupSettingRow(NameRow, 2, 60);
            var nameCaption = CreateCaption();
            nameCaption.Text = "Name:";
            NameRow.Children.Add(nameCaption);
            TrackNameEntry = new Entry();
            Grid.SetColumn(TrackNameEntry, 1);
            Grid.SetColumnSpan(TrackNameEntry, 2);
            TrackNameEntry.Completed += ChannelNameChangedFromApp;
            TrackNameEntry.HorizontalTextAlignment = TextAlignment.Center;
            TrackNameEntry.SetBinding(Entry.TextProperty, new Binding("TrackName"));
            TrackNameEntry.TextColor = Color.White;
            TrackNameEntry.Behaviors.Add(new SuperWingman.Utilities.ChannelNameEntryValidationBehavior());
            NameRow.Children.Add(TrackNameEntry);
            ParentGrid.Children.Add(NameRow);

            NameRowBorder = AddBorder(3, Color.LightGray);

            // Gain
            FaderRow = new Grid();
            SetupSettingRow(FaderRow, 4, 60);
            var gainCaption = CreateCaption();
            gainCaption.Text = "Gain:";
            FaderRow.Children.Add(gainCaption);
            FaderLabel = new Label { Margin = new Thickness(0) };
            Grid.SetColumn(FaderLabel, 1);
            FaderLabel.SetValue(Label.FontProperty, new FontTypeConverter().ConvertFromInvariantString("Normal, 16"));
            FaderLabel.HorizontalTextAlignment = TextAlignment.Center;
            FaderLabel.Text = "12dB";
            FaderRow.Children.Add(FaderLabel);
            FaderSlider = new Slider { HorizontalOptions = LayoutOptions.FillAndExpand };
            Grid.SetColumn(FaderSlider, 2);
            FaderSlider.ValueChanged += FaderMoved;
            FaderRow.Children.Add(FaderSlider);
            ParentGrid.Children.Add(FaderRow);

            FaderRowBorder = AddBorder(5, Color.LightGray);

            // Limiter
            LimiterRow = new Grid();
            SetupSettingRow(LimiterRow, 6, 60);
            var limiterCaption = CreateCaption();
            limiterCaption.Text = "Limiter:";
            LimiterRow.Children.Add(limiterCaption);
            LimiterToggle = new Switch();
            SetupToggle(LimiterToggle, Art.SoloToggleColor);
            LimiterToggle.Toggled += LimiterButtonToggled;
            LimiterRow.Children.Add(LimiterToggle);
            ParentGrid.Children.Add(LimiterRow);

            // Delay
            DelayRow = new Grid();
            SetupSettingRow(DelayRow, 6, 60);
            var delayCaption = CreateCaption();
            delayCaption.Text = "Delay:";
            DelayRow.Children.Add(delayCaption);
            DelayLabel = new Label();
            Grid.SetColumn(DelayLabel, 1);
            DelayLabel.SetValue(Label.FontProperty, new FontTypeConverter().ConvertFromInvariantString("Normal, 16"));
            DelayLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
            DelayLabel.HorizontalTextAlignment = TextAlignment.Center;
            DelayLabel.Text = "12 dB";
            DelayRow.Children.Add(DelayLabel);
            DelaySlider = new Slider
            {
                Maximum = 500,
                Minimum = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(DelaySlider, 2);
            DelaySlider.ValueChanged += DelaySliderMoved;
            DelayRow.Children.Add(DelaySlider);
            ParentGrid.Children.Add(DelayRow);

            LimiterDelayRowBorder = AddBorder(7, Color.LightGray);

            // Mute
            MuteRow = new Grid();
            SetupSettingRow(MuteRow, 8, 60);
            var muteCaption = CreateCaption();
            muteCaption.Text = "Mute:";
            MuteRow.Children.Add(muteCaption);
            MuteToggle = new Switch();
            SetupToggle(MuteToggle, Art.MuteButtonBG);
            MuteToggle.Toggled += MuteButtonToggled;
            MuteRow.Children.Add(MuteToggle);
            ParentGrid.Children.Add(MuteRow);

            MuteRowBorder = AddBorder(9, Color.LightGray);

            // After-fade listen
            SoloRow = new Grid();
            SetupSettingRow(SoloRow, 10, 60);
            var soloCaption = CreateCaption();
            soloCaption.Text = "AFL:";
            SoloRow.Children.Add(soloCaption);
            SoloToggle = new Switch { IsToggled = true };
            SetupToggle(SoloToggle, Art.ChannelSoloColor);
            SoloToggle.Toggled += SoloButtonToggled;
            SoloRow.Children.Add(SoloToggle);
            ParentGrid.Children.Add(SoloRow);

            SoloRowBorder = AddBorder(11, Color.LightGray);

            // Link
            LinkRow = new Grid();
            SetupSettingRow(LinkRow, 12, 86);
            LinkLabel = CreateCaption();
            LinkRow.Children.Add(LinkLabel);
            LinkToggle = new Switch { IsToggled = true };
            SetupToggle(LinkToggle, Art.ChannelSoloColor);
            LinkToggle.Toggled += LinkButtonToggled;
            LinkRow.Children.Add(LinkToggle);
            ParentGrid.Children.Add(LinkRow);

            LinkRowBorder = AddBorder(13, Color.LightGray);

            // Record mute
            RecordMuteRow = new Grid();
            SetupSettingRow(RecordMuteRow, 14, 86);
            var recordMuteCaption = CreateCaption();
            recordMuteCaption.Text = "Rec Mute:";
            RecordMuteRow.Children.Add(recordMuteCaption);
            RecordMuteToggle = new Switch { IsToggled = true };
            SetupToggle(RecordMuteToggle, Art.ChannelSoloColor);
            RecordMuteToggle.Toggled += RecordMuteButtonToggled;
            RecordMuteRow.Children.Add(RecordMuteToggle);
            ParentGrid.Children.Add(RecordMuteRow);

            RecordMuteRowBorder = AddBorder(15, Color.LightGray);

            // Stop mute
            StopMuteRow = new Grid();
            SetupSettingRow(StopMuteRow, 16, 86);
            var stopMuteCaption = CreateCaption();
            stopMuteCaption.Text = "Stop Mute:";
            StopMuteRow.Children.Add(stopMuteCaption);
            StopMuteToggle = new Switch { IsToggled = true };
            SetupToggle(StopMuteToggle, Art.ChannelSoloColor);
            StopMuteToggle.Toggled += StopMuteButtonToggled;
            StopMuteRow.Children.Add(StopMuteToggle);
            ParentGrid.Children.Add(StopMuteRow);

            StopMuteRowBorder = AddBorder(17, Color.LightGray);

            // Play mute
            PlayMuteRow = new Grid();
            SetupSettingRow(PlayMuteRow, 18, 86);
            var playMuteCaption = CreateCaption();
            playMuteCaption.Text = "Play Mute:";
            PlayMuteRow.Children.Add(playMuteCaption);
            PlayMuteToggle = new Switch { IsToggled = true };
            SetupToggle(PlayMuteToggle, Art.ChannelSoloColor);
            PlayMuteToggle.Toggled += PlayMuteButtonToggled;
            PlayMuteRow.Children.Add(PlayMuteToggle);
            ParentGrid.Children.Add(PlayMuteRow);

            PlayMuteRowBorder = AddBorder(19, Color.LightGray);

            // Routing button
            MatrixRow = new Button
            {
                Margin = new Thickness(10, 0, 10, 0),
                BackgroundColor = Art.GeneralButtonBackgroundColor
            };
            Grid.SetRow(MatrixRow, 21);
            MatrixRow.Pressed += OpenRoutingMatrix;
            MatrixRow.Text = "Routing";
            MatrixRow.TextColor = Color.White;
            ParentGrid.Children.Add(MatrixRow);

            SettingsFrame.Content = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Content = ParentGrid
            };
            mainLayout.Children.Add(SettingsFrame);

            Content = mainLayout;
        }
    }
}
