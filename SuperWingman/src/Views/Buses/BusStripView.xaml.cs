/*
 * Drives one bus or output strip: a fader meter, a track name label and the mute, arm and settings
 * buttons for a single channel. SetBusParameters must run first, because it sets the channel, the
 * view model and whether the strip can be armed, and the state properties read by UpdateButtons
 * use that channel. Button presses and fader moves from the meter are raised to the owner as
 * channel events. State changes come back through the On...Updated methods, which all repaint by
 * reading current state from LinkedStateManager's buses view model.
 */
using System;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models;
using SuperWingman.Graphics;
using SuperWingman.Utilities;
using SuperWingman.CustomControls;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.Views.Buses {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BusStripView : ContentView {
		/// <summary>
		/// Stays null until SetBusParameters runs, which is why UpdateButtons reads it with a
		/// null-conditional check.
		/// </summary>
		private ViewModels.BusesViewModel _viewModel;

		private string _cacheTrackName;

		/// <summary>
		/// Checked first in ArmBtnPressed; when false, arm presses are ignored even if the strip
		/// can be armed.
		/// </summary>
		public bool ArmEnabled { get; set; }= true;

		public BusStripView() {
			InitializeComponent();
			// Bindings inside the frame resolve against this view, so ChannelName and TrackName
			// changes reach the displayed text.
			OuterFrame.BindingContext = this;
			_meter.FaderMoved += FaderMovedFromMeter;
			_meter.UpdateFaderReadout += ChangeFaderReadout;
			_meter.RevertFaderReadout += RevertFaderReadout;
			ChannelButton.Pressed += ChannelButtonPressed;
			ArmBtn.Pressed += ArmBtnPressed;
			MuteBtn.Pressed += MutePressed;
		}

		void ChannelButtonPressed(object sender, EventArgs e) {
			// Invoked null-conditionally, so a press with no subscriber does nothing.
			ChannelEditRequested?.Invoke(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
		}


		public event EventHandler<ChannelSettingsModel.ChannelEventArg> FaderLevelChangedFromApp;
		public event EventHandler<ChannelSettingsModel.ChannelEventArg> ArmStatusChangedFromApp;
		public event EventHandler<ChannelSettingsModel.ChannelEventArg> MuteStatusChangedFromApp;
		public event EventHandler<ChannelSettingsModel.ChannelEventArg> ChannelEditRequested;
		public event EventHandler ShowCantArmAlert;

		public event EventHandler ShowSettings;
		public Meter Meter {
			get {
				return this._meter;
			}
		}

		public EightSeriesSignals Channel { get; private set; }

		public bool CanBeArmed { get; private set; }

		/// <summary>
		/// These state properties are not cached: each read looks up current state in the singleton
		/// buses view model by Channel.
		/// </summary>
		public bool Soloing { get => LinkedStateManager.Instance.BusesViewModel.GetSolo(Channel); }

		public bool Armed { get => LinkedStateManager.Instance.BusesViewModel.GetBusArmed(Channel); }

		public bool Muted { get => LinkedStateManager.Instance.BusesViewModel.GetBusMute(Channel); }

		public bool Recordable { get => LinkedStateManager.Instance.BusesViewModel.GetRecordable(Channel); }

		public bool IsOutput { get; private set; }


		protected override void OnSizeAllocated(double width, double height) {
			base.OnSizeAllocated(width, height);

			// Runs on every size change, so the meter always takes half of the newly allocated
			// width.
			Meter.WidthRequest = width / 2;

		}


		public string ChannelName {
			get => (string)GetValue(ChannelNameProperty);
			set => SetValue(ChannelNameProperty, value);
		}
		public static readonly BindableProperty ChannelNameProperty =
			BindableProperty.Create("ChannelName", typeof(string), typeof(BusStripView), "Channel Name", BindingMode.TwoWay);

		public string TrackName {
			get => (string)GetValue(TrackNameProperty);
			set => SetValue(TrackNameProperty, value);
		}
		public static readonly BindableProperty TrackNameProperty =
			BindableProperty.Create("TrackName", typeof(string), typeof(BusStripView), "Track Name", BindingMode.TwoWay);

		public void SetFaderUsable(bool enabled) {
			this._meter.SetFaderUsable(enabled);
		}
		public void SetBusParameters(string channelName, EightSeriesSignals channel, ViewModels.BusesViewModel viewModel, bool canBeArmed, bool isOutput) {
			_viewModel = viewModel;
			Channel = channel;
			this.CanBeArmed = canBeArmed;
			this.ChannelName = channelName;
			this.IsOutput = isOutput;
			this.TrackName = channelName;
			_cacheTrackName = channelName;



			_meter.IsOutputFader = isOutput;
			_meter.busesViewModel = viewModel;
			if (isOutput) {
				// A name is stored only when the channel has no entry, so a name already held for
				// this channel is not overwritten.
				if (!_viewModel.BusAndOutputNames.ContainsKey(channel)) {
					_viewModel.BusAndOutputNames[channel] = channelName;
				}
				//not for output
				_meter.NeedsStackedLimiterIndicators = false;
				_meter.HasPostFadeLimiterIndicator = false;
				_meter.HasPreFadeLimiterIndicator = false;
			} else {
				if (!_viewModel.BusAndOutputNames.ContainsKey(channel)) {
					_viewModel.BusAndOutputNames[channel] = channelName;
				}


				// Buses show only the post-fade limiter indicator, while outputs show none.
				// AdjustLimiterHeights runs after these flags are set so it sees the final choice.
				_meter.NeedsStackedLimiterIndicators = false;
				_meter.HasPostFadeLimiterIndicator = true;
				_meter.HasPreFadeLimiterIndicator = false;
			}
			this._meter.AdjustLimiterHeights();


			// With an arm button, mute sits in column 1 beside it. Without one, arm is hidden and
			// mute spans columns 0 and 1.
			if (CanBeArmed) {
				MuteBtn.SetValue(Grid.ColumnProperty, 1);
				MuteBtn.SetValue(Grid.ColumnSpanProperty, 1);
				ArmBtn.IsVisible = true;
			} else {
				MuteBtn.SetValue(Grid.ColumnProperty, 0);
				MuteBtn.SetValue(Grid.ColumnSpanProperty, 2);
				ArmBtn.IsVisible = false;
			}
			// Repaints the buttons so their colors match the state of the newly assigned channel.
			UpdateButtons();
		}

		public void SetTrackName(string name) {

			// A null name leaves the strip unchanged. An empty or whitespace name is replaced by
			// the channel's default name.
			if (name != null) {
				if (String.IsNullOrWhiteSpace(name)) { //check for empty
					name = LinkedStateManager.Instance.BusesViewModel.GetDefaultName(Channel);
				}

				this.TrackName = name;
				// Kept so RevertFaderReadout can restore the name after a fader readout; until
				// this runs, the cache holds the channel name from SetBusParameters.
				_cacheTrackName = name;

				//Color the settings button to indicate that we have updated the name
				BusSettingsButton.TextColor = Art.ChannelOnTextColor;
			}
		}


		public void OnMuteUpdated(bool onOff) {
			UpdateButtons();
		}

		internal void OnSoloUpdated(bool value) {
			UpdateButtons();
		}

		void OnSettingsShow(object sender, EventArgs e) {
			ShowSettings(this, e);
		}


		public void FaderMovedFromMeter(object sender, ushort value) {
			// The meter's fader value is passed straight through as the level in the event
			// argument.
			FaderLevelChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, false, (byte)0, value, false, false));
		}

		public void FaderUpdated(float FaderValue, bool localUpdate) {
			_meter.faderValueChanged(FaderValue, localUpdate);
		}

		public void ChangeFaderReadout(object sender, string value) {
			// The readout appears only when gain updates are enabled, but RevertFaderReadout
			// always hides it and restores the cached name.
			if (LinkedStateManager.Instance.ChannelsViewModel.DisplayFaderGainUpdates) {
				this.FaderValueLabel.IsVisible = true;
				this.FaderValueLabel.Text = value;
			}
		}
		public void RevertFaderReadout(object sender, EventArgs e) {
			this.FaderValueLabel.IsVisible = false;
			this.TrackName = _cacheTrackName;
		}

		public void OnArmRecordableUpdated(bool armed, bool recordable, bool isOutput) {
			UpdateButtons();
		}

		private void ArmBtnPressed(object sender, EventArgs e) {
			if (!ArmEnabled) {
				return;
			}
			// A strip that can be armed but is not recordable raises ShowCantArmAlert instead of
			// an arm event. A strip that cannot be armed does nothing.
			if (CanBeArmed) {
				if (!Recordable) {
					ShowCantArmAlert?.Invoke(this, new EventArgs());
				} else {
					ArmStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
				}
			}
		}

		public void MutePressed(object sender, EventArgs args) {
			MuteStatusChangedFromApp(this, new ChannelSettingsModel.ChannelEventArg(Channel, ChannelSettingsModel.SignalType.BusOrOutput_asActual, true, 0, 0, false, false));
		}


		public void UpdateButtons() {
			BusSettingsButton.BackgroundColor = Soloing ? Art.ChannelSoloColor : Art.ChannelButtonColor;
			MuteBtn.BackgroundColor = Muted ? Art.CHANNEL_MUTED_COLOR : Art.ChannelButtonColor;
			// Arm is highlighted only when the channel is both armed and recordable, so an armed
			// channel that is not recordable shows the plain background.
			ArmBtn.BackgroundColor = (Armed && Recordable) ? Art.TrackArmButtonColor : Art.GeneralButtonBackgroundColor;

			bool linked = false;
			// Before SetBusParameters runs, or without a linked-state manager, linked stays false
			// and the text uses the on color.
			if (this._viewModel?.LinkedStateManager != null) {
				linked = this._viewModel.LinkedStateManager.IsLinkedAndEven_busout(this.Channel);
			}

			// When IsLinkedAndEven_busout holds for this channel, arm and mute text switch to the
			// off color.
			if (linked) {
				ArmBtn.TextColor = Art.ChannelOffTextColor;
				MuteBtn.TextColor = Art.ChannelOffTextColor;
			} else {
				ArmBtn.TextColor = Art.ChannelOnTextColor;
				MuteBtn.TextColor = Art.ChannelOnTextColor;
			}


		}
	}
}
