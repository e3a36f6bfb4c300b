/*
 * Drives a mixer channel-settings view: it rebuilds the channel navigation bar for 8-, 12- or
 * 16-channel layouts and loads one selected channel into the controls. Each UpdateNavChannels
 * overload first builds an on/off label suffix for each strip. It then sets the view model's
 * shown-channel count, attaches or detaches the extra buttons and their grid columns, and relabels
 * the buttons for the selected bank while setting channelIndexToGUIIndexModifier.
 * SetCurrentChannel puts MidiBankHelper into single-view mode and hands the channel to the view
 * model. It then refreshes every control and rebuilds the right-hand control grid, with link,
 * delay and phase rows only for channels 1–16.
 */
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Utilities;
using SuperWingman.ViewModels;
using SuperWingman.Views.Buses;
using SuperWingman.Views.Meters;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.ChannelSettings {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChannelSettings : ContentView, IMeterUpdateSink {
        /// <summary>
        /// Layout for 8 or 12 strips. Labels always read ons[0] to ons[7], and ons[8] to ons[11] in
        /// 12-channel mode with bank _1, so the list must hold at least that many strips or the
        /// array index throws.
        /// </summary>
        public void UpdateNavChannels(ChannelSettingsModel.EightSeriesChannelBanks bank, List<ChannelStripView> channelStrips) {
            String[] ons = new String[channelStrips.Count];
            for (int i = 0; i < channelStrips.Count; i++) {
                // An empty suffix leaves the label as is, and an off strip gets " : Off". For
                // example, if the third strip is off in bank _2, Ch3 reads "Ch 11 : Off".
                if (channelStrips[i].ChannelOn) ons[i] = "";
                else ons[i] = " : Off";
            }
            // The mode is taken from the first strip alone. An empty list gives false, which
            // selects the 8-channel layout.
            bool in12Chans = channelStrips.FirstOrDefault()?.In12ChannelView ?? false;
            if (in12Chans) {
                this._viewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._12;
            } else {
                this._viewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._8;
            }

            // Toggle visibility of 9-16 buttons
            Xtra_Col1.Width = in12Chans ? GridLength.Star : 0;
            Xtra_Col2.Width = in12Chans ? GridLength.Star : 0;
            Xtra_Col3.Width = in12Chans ? GridLength.Star : 0;
            Xtra_Col4.Width = in12Chans ? GridLength.Star : 0;
            // This overload never shows more than 12 buttons, so columns 5–8 are always collapsed
            // here whatever the mode.
            Xtra_Col5.Width = 0;
            Xtra_Col6.Width = 0;
            Xtra_Col7.Width = 0;
            Xtra_Col8.Width = 0;
            Ch9 .IsVisible = in12Chans;
            Ch10.IsVisible = in12Chans;
            Ch11.IsVisible = in12Chans;
            Ch12.IsVisible = in12Chans;
            Ch13.IsVisible = false;
            Ch14.IsVisible = false;
            Ch15.IsVisible = false;
            Ch16.IsVisible = false;
            // Membership of Ch9 marks whether buttons 9–12 and their four columns are attached.
            // Checking it keeps repeated calls from adding duplicates or removing twice. Both the
            // children and the column definitions go, so no empty star columns keep taking width.
            if (!in12Chans && NavigationBar.Children.Contains(Ch9)) {
                NavigationBar.Children.Remove(Ch9);
                NavigationBar.Children.Remove(Ch10);
                NavigationBar.Children.Remove(Ch11);
                NavigationBar.Children.Remove(Ch12);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col1);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col2);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col3);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col4);
            } else if (in12Chans && !NavigationBar.Children.Contains(Ch9)) {
                // Reached only when switching into 12-channel mode from a bar without the extra
                // buttons. The four columns and four buttons are added as a matching set.
                NavigationBar.ColumnDefinitions.Add(Xtra_Col1);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col2);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col3);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col4);
                NavigationBar.Children.Add(Ch9);
                NavigationBar.Children.Add(Ch10);
                NavigationBar.Children.Add(Ch11);
                NavigationBar.Children.Add(Ch12);
            }
            // Buttons 13–16 are always detached by this overload. This keeps the rule the 16-strip
            // overload relies on: Ch13 is never attached without Ch9.
            if (NavigationBar.Children.Contains(Ch13)) {
                NavigationBar.Children.Remove(Ch13);
                NavigationBar.Children.Remove(Ch14);
                NavigationBar.Children.Remove(Ch15);
                NavigationBar.Children.Remove(Ch16);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col5);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col6);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col7);
                NavigationBar.ColumnDefinitions.Remove(Xtra_Col8);
            }

            // The modifier is minus (first channel shown − 1). For example, bank _3 starts at Ch
            // 17, so it is −16, and Plugin833 starts at Ch 5, so it is −4. The labels use the same
            // offset so text and modifier stay in step.
            switch (bank) {
                case ChannelSettingsModel.EightSeriesChannelBanks._1:
                    channelIndexToGUIIndexModifier = 0;
                    Ch1.Text = "Ch 1" + ons[0];
                    Ch2.Text = "Ch 2" + ons[1];
                    Ch3.Text = "Ch 3" + ons[2];
                    Ch4.Text = "Ch 4" + ons[3];
                    Ch5.Text = "Ch 5" + ons[4];
                    Ch6.Text = "Ch 6" + ons[5];
                    Ch7.Text = "Ch 7" + ons[6];
                    Ch8.Text = "Ch 8" + ons[7];
                    // Only bank _1 writes labels for buttons 9–12. Other banks leave whatever text
                    // those buttons already had.
                    if (in12Chans) {
                        Ch9.Text = "Ch 9" + ons[8];
                        Ch10.Text = "Ch 10" + ons[9];
                        Ch11.Text = "Ch 11" + ons[10];
                        Ch12.Text = "Ch 12" + ons[11];
                    }
                    break;
                case ChannelSettingsModel.EightSeriesChannelBanks._2:
                    channelIndexToGUIIndexModifier = -8;
                    Ch1.Text = "Ch 9" + ons[0];
                    Ch2.Text = "Ch 10" + ons[1];
                    Ch3.Text = "Ch 11" + ons[2];
                    Ch4.Text = "Ch 12" + ons[3];
                    Ch5.Text = "Ch 13" + ons[4];
                    Ch6.Text = "Ch 14" + ons[5];
                    Ch7.Text = "Ch 15" + ons[6];
                    Ch8.Text = "Ch 16" + ons[7];
                    break;
                case ChannelSettingsModel.EightSeriesChannelBanks._3:
                    channelIndexToGUIIndexModifier = -16;
                    Ch1.Text = "Ch 17" + ons[0];
                    Ch2.Text = "Ch 18" + ons[1];
                    Ch3.Text = "Ch 19" + ons[2];
                    Ch4.Text = "Ch 20" + ons[3];
                    Ch5.Text = "Ch 21" + ons[4];
                    Ch6.Text = "Ch 22" + ons[5];
                    Ch7.Text = "Ch 23" + ons[6];
                    Ch8.Text = "Ch 24" + ons[7];
                    break;
                case ChannelSettingsModel.EightSeriesChannelBanks._4:
                    channelIndexToGUIIndexModifier = -24;
                    Ch1.Text = "Ch 25" + ons[0];
                    Ch2.Text = "Ch 26" + ons[1];
                    Ch3.Text = "Ch 27" + ons[2];
                    Ch4.Text = "Ch 28" + ons[3];
                    Ch5.Text = "Ch 29" + ons[4];
                    Ch6.Text = "Ch 30" + ons[5];
                    Ch7.Text = "Ch 31" + ons[6];
                    Ch8.Text = "Ch 32" + ons[7];
                    break;
                // Plugin833 shows eight channels starting at Ch 5 (Ch 5–12), hence −4.
                case ChannelSettingsModel.EightSeriesChannelBanks.Plugin833:
                    channelIndexToGUIIndexModifier = -4;
                    Ch1.Text = "Ch 5" + ons[0];
                    Ch2.Text = "Ch 6" + ons[1];
                    Ch3.Text = "Ch 7" + ons[2];
                    Ch4.Text = "Ch 8" + ons[3];
                    Ch5.Text = "Ch 9" + ons[4];
                    Ch6.Text = "Ch 10" + ons[5];
                    Ch7.Text = "Ch 11" + ons[6];
                    Ch8.Text = "Ch 12" + ons[7];
                    break;
                // Plugin888 in the 8-strip layout shows Ch 13–20, hence −12. The 16-strip overload
                // maps the same bank differently.
                case ChannelSettingsModel.EightSeriesChannelBanks.Plugin888:
                    channelIndexToGUIIndexModifier = -12;
                    Ch1.Text = "Ch 13" + ons[0];
                    Ch2.Text = "Ch 14" + ons[1];
                    Ch3.Text = "Ch 15" + ons[2];
                    Ch4.Text = "Ch 16" + ons[3];
                    Ch5.Text = "Ch 17" + ons[4];
                    Ch6.Text = "Ch 18" + ons[5];
                    Ch7.Text = "Ch 19" + ons[6];
                    Ch8.Text = "Ch 20" + ons[7];
                    break;
                // Any other bank changes neither the modifier nor any label, so both keep their
                // values from the previous call.
                default:
                    break;
            }
        }

        /// <summary>
        /// Layout for 16 strips: always 16-channel mode with all extra buttons and columns shown.
        /// Labels read ons[0] to ons[15] for every handled bank, so the array needs at least 16
        /// entries.
        /// </summary>
        public void UpdateNavChannels(ChannelSettingsModel.EightSeriesChannelBanks bank, ChannelStripView16[] all) {
            String[] ons = new String[all.Length];
            for (int i = 0; i < all.Length; i++) {
                if (all[i].ChannelOn) ons[i] = "";
                else ons[i] = " : Off";
            }

            this._viewModel.ShownChannels = ChannelsViewModel.MeterViewChannels._16;

            // Toggle visibility of 9-16 buttons
            Xtra_Col1.Width = GridLength.Star;
            Xtra_Col2.Width = GridLength.Star;
            Xtra_Col3.Width = GridLength.Star;
            Xtra_Col4.Width = GridLength.Star;
            Xtra_Col5.Width = GridLength.Star;
            Xtra_Col6.Width = GridLength.Star;
            Xtra_Col7.Width = GridLength.Star;
            Xtra_Col8.Width = GridLength.Star;
            Ch9 .IsVisible = true;
            Ch10.IsVisible = true;
            Ch11.IsVisible = true;
            Ch12.IsVisible = true;
            Ch13.IsVisible = true;
            Ch14.IsVisible = true;
            Ch15.IsVisible = true;
            Ch16.IsVisible = true;
            // If Ch9 is absent, none of the extras are attached, so all eight columns and buttons
            // are added. If only Ch9–12 are present, as the 12-channel layout leaves them, just
            // 13–16 are added. This relies on Ch13 never being attached without Ch9.
            if (!NavigationBar.Children.Contains(Ch9)) {
                NavigationBar.ColumnDefinitions.Add(Xtra_Col1);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col2);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col3);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col4);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col5);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col6);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col7);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col8);
                NavigationBar.Children.Add(Ch9);
                NavigationBar.Children.Add(Ch10);
                NavigationBar.Children.Add(Ch11);
                NavigationBar.Children.Add(Ch12);
                NavigationBar.Children.Add(Ch13);
                NavigationBar.Children.Add(Ch14);
                NavigationBar.Children.Add(Ch15);
                NavigationBar.Children.Add(Ch16);
            } else if (!NavigationBar.Children.Contains(Ch13)) {
                NavigationBar.ColumnDefinitions.Add(Xtra_Col5);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col6);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col7);
                NavigationBar.ColumnDefinitions.Add(Xtra_Col8);
                NavigationBar.Children.Add(Ch13);
                NavigationBar.Children.Add(Ch14);
                NavigationBar.Children.Add(Ch15);
                NavigationBar.Children.Add(Ch16);
            }

            // The 16-wide banks map as follows: _1 shows 1–16 with modifier 0, _2 shows 17–32 with
            // −16, and Plugin888 shows 5–20 with −4. Banks _3, _4 and Plugin833 fall to the
            // default, which keeps the previous labels and modifier.
            switch (bank) {
                case ChannelSettingsModel.EightSeriesChannelBanks._1:
                    channelIndexToGUIIndexModifier = 0;
                    Ch1.Text = "Ch 1" + ons[0];
                    Ch2.Text = "Ch 2" + ons[1];
                    Ch3.Text = "Ch 3" + ons[2];
                    Ch4.Text = "Ch 4" + ons[3];
                    Ch5.Text = "Ch 5" + ons[4];
                    Ch6.Text = "Ch 6" + ons[5];
                    Ch7.Text = "Ch 7" + ons[6];
                    Ch8.Text = "Ch 8" + ons[7];
                    Ch9.Text = "Ch 9" + ons[8];
                    Ch10.Text = "Ch 10" + ons[9];
                    Ch11.Text = "Ch 11" + ons[10];
                    Ch12.Text = "Ch 12" + ons[11];
                    Ch13.Text = "Ch 13" + ons[12];
                    Ch14.Text = "Ch 14" + ons[13];
                    Ch15.Text = "Ch 15" + ons[14];
                    Ch16.Text = "Ch 16" + ons[15];
                    break;
                case ChannelSettingsModel.EightSeriesChannelBanks._2:
                    channelIndexToGUIIndexModifier = -16;
                    Ch1.Text = "Ch 17" + ons[0];
                    Ch2.Text = "Ch 18" + ons[1];
                    Ch3.Text = "Ch 19" + ons[2];
                    Ch4.Text = "Ch 20" + ons[3];
                    Ch5.Text = "Ch 21" + ons[4];
                    Ch6.Text = "Ch 22" + ons[5];
                    Ch7.Text = "Ch 23" + ons[6];
                    Ch8.Text = "Ch 24" + ons[7];
                    Ch9.Text = "Ch 25" + ons[8];
                    Ch10.Text = "Ch 26" + ons[9];
                    Ch11.Text = "Ch 27" + ons[10];
                    Ch12.Text = "Ch 28" + ons[11];
                    Ch13.Text = "Ch 29" + ons[12];
                    Ch14.Text = "Ch 30" + ons[13];
                    Ch15.Text = "Ch 31" + ons[14];
                    Ch16.Text = "Ch 32" + ons[15];
                    break;
                // Here Plugin888 starts at Ch 5 (5–20, modifier −4), not at Ch 13 as in the
                // 8-strip overload.
                case ChannelSettingsModel.EightSeriesChannelBanks.Plugin888:
                    channelIndexToGUIIndexModifier = -4;
                    Ch1.Text = "Ch 5" + ons[0];
                    Ch2.Text = "Ch 6" + ons[1];
                    Ch3.Text = "Ch 7" + ons[2];
                    Ch4.Text = "Ch 8" + ons[3];
                    Ch5.Text = "Ch 9" + ons[4];
                    Ch6.Text = "Ch 10" + ons[5];
                    Ch7.Text = "Ch 11" + ons[6];
                    Ch8.Text = "Ch 12" + ons[7];
                    Ch9.Text = "Ch 13" + ons[8];
                    Ch10.Text = "Ch 14" + ons[9];
                    Ch11.Text = "Ch 15" + ons[10];
                    Ch12.Text = "Ch 16" + ons[11];
                    Ch13.Text = "Ch 17" + ons[12];
                    Ch14.Text = "Ch 18" + ons[13];
                    Ch15.Text = "Ch 19" + ons[14];
                    Ch16.Text = "Ch 20" + ons[15];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Switches to showing a single channel and loads its state. The MIDI helper is set to
        /// single-view with no bus or output view before anything else, and the nav highlight is
        /// updated before the view model receives the new channel.
        /// </summary>
        public void SetCurrentChannel(String name, int chNum, ChannelSettingsModel.EightSeriesChannelBanks bank, EightSeriesSignals chan) {
            MidiBankHelper.BusesOrOuts = BusesViewType.None;
            MidiBankHelper.SingleViewMode = true;
            UpdateNavCurrent(chan);
            // Every Refresh call below runs after this, so each control is refreshed while the new
            // channel is the one set in the view model.
            this._viewModel.SetChannelParameters(name, chNum, bank, chan);
            // The arm control is labelled by channel number, for example "Ch 7".
            ArmToggle.Text = $"Ch {chNum}";
            this._viewModel.RefreshFader();
            this._viewModel.RefreshTrim();
            this._viewModel.RefreshPan();
            this._viewModel.RefreshMute();
            this._viewModel.RefreshArm();
            this._viewModel.RefreshLimiter();
            this._viewModel.RefreshOnOff();
            this._viewModel.RefreshPhase();
            this._viewModel.RefreshDelay();
            this._viewModel.RefreshLowcutEnable();
            this._viewModel.RefreshLowcutFrequency();
            this._viewModel.RefreshSource();
            this._viewModel.RefreshIsoPre();
            this._viewModel.RefreshPhantom();

            this.RefreshListeners();

            // The handler is detached while the channel's stored solo state is written. Otherwise
            // setting IsToggled would run SoloButtonToggled as if the user had flipped the switch.
            SoloToggle.Toggled -= SoloButtonToggled;
            SoloToggle.IsToggled = this._viewModel.Soloing;
            SoloToggle.Toggled += SoloButtonToggled;

            // Only channels 1–16 get the link, delay and phase rows. Higher channel numbers use
            // the shorter layout.
            if (chNum <= 16) {
                LinkRow.IsVisible = true;

                UpdateLinkTypeState(chan);

                // rows_1 has room for delay and phase, so the limiter moves down to rows 11 and
                // 12. The other branch uses rows_2 with the limiter at 7 and 8.
                ControlsRightSideGrid.RowDefinitions = rows_1;
                DelayRow.IsVisible = true;
                DelayRowBorder.IsVisible = true;
                PhaseRow.IsVisible = true;
                PhaseRowBorder.IsVisible = true;
                Grid.SetRow(LimiterRow, 11);
                Grid.SetRow(LimiterRowBorder, 12);
                // Children are cleared and re-added rather than only hidden. This way rows that do
                // not apply are not in the grid at all, and switching channels back and forth
                // never leaves duplicates.
                ControlsRightSideGrid.Children.Clear();
                ControlsRightSideGrid.Children.Add(SourceSelectionRow);
                ControlsRightSideGrid.Children.Add(SourceSelectionRowBorder);
                ControlsRightSideGrid.Children.Add(HPFRow);
                ControlsRightSideGrid.Children.Add(HPFRowBorder);
                ControlsRightSideGrid.Children.Add(IsoRow);
                ControlsRightSideGrid.Children.Add(IsoRowBorder);
                ControlsRightSideGrid.Children.Add(DelayRow);
                ControlsRightSideGrid.Children.Add(DelayRowBorder);
                ControlsRightSideGrid.Children.Add(PhaseRow);
                ControlsRightSideGrid.Children.Add(PhaseRowBorder);
                ControlsRightSideGrid.Children.Add(LimiterRow);
                ControlsRightSideGrid.Children.Add(LimiterRowBorder);

                // Channels pair as odd with the next even one. Odd numbers add 1 and even numbers
                // subtract 1, then min and max order the pair. For example, 5 gives 6 and "Link
                // 5-6", and 8 gives 7 and "Link 7-8".
                int c1 = chNum;
                int c2 = chNum;
                if (c2 % 2 == 0) { c2--; } else { c2++; }
                int left  = Math.Min(c1, c2);
                int right = Math.Max(c1, c2);

                LinkRowLabel.Text = $"Link {left}-{right}:";

            } else {
                // No link row for channels above 16, so the delay and phase rows are hidden and
                // left out of the rebuilt grid.
                LinkRow.IsVisible = false;
                ControlsRightSideGrid.RowDefinitions = rows_2;
                DelayRow.IsVisible = false;
                DelayRowBorder.IsVisible = false;
                PhaseRow.IsVisible = false;
                PhaseRowBorder.IsVisible = false;
                Grid.SetRow(LimiterRow, 7);
                Grid.SetRow(LimiterRowBorder, 8);
                ControlsRightSideGrid.Children.Clear();
                ControlsRightSideGrid.Children.Add(SourceSelectionRow);
                ControlsRightSideGrid.Children.Add(SourceSelectionRowBorder);
                ControlsRightSideGrid.Children.Add(HPFRow);
                ControlsRightSideGrid.Children.Add(HPFRowBorder);
                ControlsRightSideGrid.Children.Add(IsoRow);
                ControlsRightSideGrid.Children.Add(IsoRowBorder);
                ControlsRightSideGrid.Children.Add(LimiterRow);
                ControlsRightSideGrid.Children.Add(LimiterRowBorder);

                // This branch skips UpdateLinkTypeState and notifies the linked-state listeners
                // directly.
                this._viewModel.LinkedStateManager.NotifyListeners();
            }

            // Focus moves off the track-name entry onto the trim row, so the name field is not
            // left focused from the previous channel.
            TrackNameEntry.Unfocus();
            TrimRow.Focus();
        }
    }
}
