/*
 * Draws a level meter for one channel, bus or output on a SkiaSharp canvas and, when the control
 * is taller than wide, overlays draggable fader and trim thumbs on it. MeterView_Touch turns drags
 * into dB values, raises FaderMoved or TrimMoved with a value in 0–16383 and asks for a repaint.
 * faderValueChanged and trimValueChanged do the reverse for values arriving from elsewhere,
 * dropping them for 100 ms after a local drag. Update stores the latest MeterUpdateInfo and sets
 * the limiter colors, and MeterView_PaintSurface redraws from background, tick and fader bitmaps
 * that are rebuilt when the canvas size changes. Painting copies newYPos/newYTrimPos into
 * faderY/trimY, and touch hit-testing then reads those.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperWingman.ViewModels;
using SuperWingman.Models;
using SuperWingman.Meters;
using SuperWingman.Utilities;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.CustomControls
{
	public partial class Meter : ContentView
	{
		private bool showDebugLines = false;

		/// <summary>
		/// isFaderTouched holds from a press on the fader thumb until its release; isFaderDrag
		/// holds only while the latest move passed dragSensitivity, and a move changes the value
		/// only when both are true (likewise for trim).
		/// </summary>
		private bool isFaderTouched = false;
		private bool isTrimTouched = false;
		private bool isFaderDrag = false;
		private bool isTrimDrag = false;

		/// <summary>
		/// True when the press landed left of the strip's midpoint, which selects trim rather than
		/// fader when both are enabled.
		/// </summary>
		private bool touchLeftSide = false;

		/// <summary>
		/// Set by a press that hit the matching thumb; a Moved event counts as a drag only while
		/// this is set.
		/// </summary>
		private bool currentIsFaderDrag = false;
		private bool currentIsTrimDrag = false;
		private bool justReleased = false;

		/// <summary>
		/// Ids of the touches that own the fader and trim drags; -1 means no touch owns that
		/// control.
		/// </summary>
		long faderTouchId = -1;
		long trimTouchId = -1;

		/// <summary>
		/// Y of the last accepted move of each drag, compared with dragSensitivity on the next
		/// Moved event.
		/// </summary>
		private float faderStartVal = 0;
		private float trimStartVal = 0;
		private float startValX = 0;
		private float newYPos = 0;
		private float newYTrimPos = 0;
		/// <summary>
		/// Smallest vertical movement, in canvas pixels, that a Moved event must exceed to change a
		/// value; recomputed on every touch event.
		/// </summary>
		private float dragSensitivity = 0;
		/// <summary>
		/// Distance from the touch point to the thumb's top edge, captured at press and added to
		/// later touch Y values so the thumb keeps its offset under the finger.
		/// </summary>
		private float dragSlop = 0;
		private float dragSlopTrim = 0;
		/// <summary>
		/// Times of the last local fader and trim changes; values from elsewhere that arrive within
		/// 100 ms of these are dropped.
		/// </summary>
		private DateTime lastFaderDrag;
		private DateTime lastTrimDrag;
		private DateTime lastFaderReadoutUpdate;
		/// <summary>
		/// Set whenever a readout string is raised; Update raises RevertFaderReadout once 2 s pass
		/// with no newer readout.
		/// </summary>
		bool needsReverting = false;
		public bool DrawNumbers { get; set; } = true;
		private readonly bool _debugLog = false;
		/// <summary>
		/// The colored bands run green from -50 to -20 dB, yellow from -20 to -12 and orange from
		/// -12 to 0.
		/// </summary>
		private const float _meterRMSMax = 1f;    // Top of the meter in dB
		private const float _meterRMSMin = -50f;  // Bottom of the meter in dB
		private const float _maxGreenRMS = -20f;
		private const float _maxYellowRMS = -12f;
		private const float _maxOrangeRMS = 0f;

		// Quartz Colors
		private static readonly SKColor _green = new SKColor(109, 195, 2);
		private static readonly SKColor _yellow = new SKColor(255, 171, 59);
		private static readonly SKColor _orange = new SKColor(196, 0, 4);

		/// <summary>
		/// Each band's gradient starts and ends with the same color, so every band is drawn as a
		/// solid fill.
		/// </summary>
		private static readonly SKColor _bottomStart = _green;
		private static readonly SKColor _bottomEnd = _green;
		private static readonly SKColor _middleStart = _yellow;
		private static readonly SKColor _middleEnd = _yellow;
		private static readonly SKColor _topStart = _orange;
		private static readonly SKColor _topEnd = _orange;

		/// <summary>
		/// Static, so every Meter shares one background and one tick bitmap per orientation and
		/// numbers setting; a meter whose canvas size differs rebuilds them and the setters dispose
		/// the previous bitmap.
		/// </summary>
		private static SKBitmap _meterBackgroundHorz, _meterBackgroundVert, _meterbackgroundHorzHasNumbers;
		private static SKBitmap _meterTicksHorz, _meterTicksVert, _meterTicksHorzHasNumbers;
		/// <summary>
		/// Canvas positions of the top edges of the green, yellow and orange bands, written while
		/// the background bitmap is built and read to color the vertical peak marker.
		/// </summary>
		private static float _maxGreenPosHorz, _maxYellowPosHorz, _maxOrangePosHorz;
		private static float _maxGreenPosVert, _maxYellowPosVert, _maxOrangePosVert;
		/// <summary>
		/// Forces the next paint to clear the canvas and draw the tick bitmap; each paint resets it
		/// to false after drawing the ticks.
		/// </summary>
		private bool requireFullRedraw = false;

		/// <summary>
		/// Makes the first OnSizeAllocated rebuild the layout even when the stack orientation
		/// already matches.
		/// </summary>
		private bool _doInitialSize = true;

		private bool _fadersEnabled = true;
		private bool _trimEnabled = true;

		/// <summary>
		/// Canvas pixels per layout unit, -1 until the first paint sets it.
		/// </summary>
		private float _scale = -1;
		float borderScrub = 1;

		/// <summary>
		/// Left and right edges of the vertical meter strip in canvas pixels, -1 until the first
		/// paint; the touch handler splits the strip at their midpoint.
		/// </summary>
		private float rightVertX = -1;
		private float leftVertX = -1;

		private const float VERTICAL_METER_MAX_WIDTH = 80f;
		private float vertXOffset = 0;
		private float totalW = 0;

		private SKBitmap FaderBackgroundBitmap;
		private SKBitmap FaderThumbBitmap;
		float FaderWidth = 0;
		float FaderWidthOffset = 0;
		private const float BIG_TICK_LENGTH = 15f;
		private const float SMALL_TICK_LENGTH = 7f;

		/// <summary>
		/// Channel and bus faders span 56.5 dB starting at minus the low value, so -40.5 to +16 dB
		/// with half steps and -41 to +15.5 dB without; output faders span -51 to 0 dB.
		/// </summary>
		private const float FaderRangeOutput = 51f;
		private const float FaderRangeChannelBus = 56.5f;
		private const float FaderRangeLowChannelBusHalfStep = 40.5f;
		private const float FaderRangeLowChannelBusNoHalfStep = 41f;

		private bool faderUpdateIgnored = false;
		private DateTime faderUpdateIgnoredTime;
		private bool trimUpdateIgnored = false;
		private DateTime trimUpdateIgnoredTime;



		public event EventHandler<UInt16> TrimMoved = delegate { };
		public event EventHandler<UInt16> FaderMoved = delegate { };
		public event EventHandler<string> UpdateFaderReadout = delegate { };
		public event EventHandler RevertFaderReadout = delegate { };

		public EightSeriesSignals Channel => MeterUpdateInfo.Channel;

		/// <summary>
		/// Trim limits in whole dB; trimRangeUpdated sets them from values given in tenths of a dB.
		/// </summary>
		private int minTrim = 12;
		private int maxTrim = 76;

		SKColor gray = SKColors.White.WithAlpha(128);
		SKColor darkGray = SKColors.White.WithAlpha(64);

		private int meterWidth = 0;
		/// <summary>
		/// Paint countdown that schedules one more full redraw two frames after a requested one; -1
		/// means none is pending.
		/// </summary>
		private int trailingRedraw = 0;
		private float top, meterHeight = 0;
		/// <summary>
		/// Current fader and trim values in dB, as shown in the readout.
		/// </summary>
		public float faderValue = 0, trimValue = 0;
		/// <summary>
		/// Set when a value arriving from elsewhere moves a thumb; the next paint clamps the thumb
		/// positions and clears the flag.
		/// </summary>
		public bool wasFaderValueChanged = false;
		public bool wasTrimValueChanged = false;
		/// <summary>
		/// Thumb height and the thumbs' top edges in canvas pixels; painting sets the tops and
		/// touch hit-tests read them.
		/// </summary>
		private float faderHeight, faderY, trimY;

		private SKCanvas canvas;
		private SKImageInfo info;
		private SKImageInfo _cachedInfo;

		public BusesViewModel busesViewModel { get; set; }
		/// <summary>
		/// Bus and output meters have a view model set here and never show a trim thumb.
		/// </summary>
		public bool IsBusOrOut => busesViewModel != null;
		public bool In12ChannelView { get; set; } = false;
		private MeterUpdateInfo MeterUpdateInfo { get; set; } =
			new MeterUpdateInfo(EightSeriesSignals._1, ChannelSettingsModel.SignalType.Reusable_asActual);

		public Meter()
		{
			InitializeComponent();

			// Binds the stack to this control so XAML bindings read its bindable properties.
			MeterStack.BindingContext = this;

			MeterView.PaintSurface += MeterView_PaintSurface;
			// IsVertical is checked here, before layout has given the control a size, so whether
			// touch handling is attached is decided at construction.
			if (IsVertical)
			{
				MeterView.Touch += MeterView_Touch;
			}
		}

		/// <summary>
		/// Handles press, move and release for both thumbs: a press picks a control and records its
		/// touch id and offset, each move larger than dragSensitivity maps the touch Y to a snapped
		/// dB value and raises FaderMoved or TrimMoved, and a release clears the state. Errors are
		/// reported to the crash tracker.
		/// </summary>
		private void MeterView_Touch(object sender, SKTouchEventArgs e)
		{
			try
			{
				// With both controls disabled the touch is consumed so it does nothing else.
				if (!_fadersEnabled && !_trimEnabled)
				{
					e.Handled = true;
					return;
				}

				// A linked channel ignores touches without marking them handled, leaving them to
				// other handlers.
				if (LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool state) && state)
				{
					return;
				}

				// For example a view 452 units high at scale 2 gives floor(904 / 226) = 4 pixels.
				dragSensitivity = (float)Math.Floor(MeterView.Height * _scale / 226f);

				float touchYHeight = (faderHeight * 1);

				switch (e.ActionType)
				{
					case SKTouchAction.Pressed:
						// The hit zone reaches one thumb height above and below the thumb: with
						// faderY 300 and faderHeight 100, presses with Y between 200 and 500
						// (exclusive) qualify.
						float upperFaderBound = faderY - touchYHeight;
						float lowerFaderBound = faderY + faderHeight + touchYHeight;

						float upperTrimBound = trimY - touchYHeight;
						float lowerTrimBound = trimY + faderHeight + touchYHeight;

						// The left half of the meter strip selects trim and the right half selects
						// the fader, but only when both are enabled; a bus or output meter has no
						// trim, so its whole width selects the fader.
						touchLeftSide = (rightVertX - ((rightVertX - leftVertX) / 2f)) > e.Location.X;

						// The fader wins the press when both controls are enabled and the touch is
						// on the right half (or on a bus/output meter), or when only the fader is
						// enabled.
						if (lowerFaderBound > e.Location.Y && upperFaderBound < e.Location.Y &&
							((_fadersEnabled && _trimEnabled && (!touchLeftSide || IsBusOrOut)) || (_fadersEnabled && !_trimEnabled)))
						{
							currentIsFaderDrag = true;
							faderStartVal = e.Location.Y;
							startValX = e.Location.X;
							isFaderTouched = true;
							faderTouchId = e.Id;
							dragSlop = (float)(faderY - e.Location.Y);
							justReleased = false;
							MeterView.InvalidateSurface();
						}
						else if (lowerTrimBound > e.Location.Y && upperTrimBound < e.Location.Y && !IsBusOrOut &&
							((_fadersEnabled && _trimEnabled && touchLeftSide) || (!_fadersEnabled && _trimEnabled)))
						{
							// Trim takes the press only on a meter with trim, on the left half
							// when both are enabled, or anywhere when only trim is enabled.
							currentIsTrimDrag = true;
							trimStartVal = e.Location.Y;
							startValX = e.Location.X;
							isTrimTouched = true;
							trimTouchId = e.Id;
							dragSlopTrim = (float)(trimY - e.Location.Y);
							justReleased = false;
							MeterView.InvalidateSurface();
						}
						else
						{
							currentIsTrimDrag = false;
						}
						break;
					case SKTouchAction.Moved:
						if (e.Id == faderTouchId)
						{
							// A move counts only once it passes the threshold in either direction;
							// the reference Y is then moved to the new touch point, so slower
							// moves keep accumulating against the same point.
							float diff = faderStartVal - e.Location.Y;
							if ((diff > dragSensitivity || diff < -dragSensitivity) && currentIsFaderDrag)
							{
								isFaderDrag = true;
								faderStartVal = e.Location.Y;
							}
							else
							{
								isFaderDrag = false;
							}
						}
						else if (e.Id == trimTouchId)
						{
							float diff = trimStartVal - e.Location.Y;
							if ((diff > dragSensitivity || diff < -dragSensitivity) && currentIsTrimDrag)
							{
								isTrimDrag = true;
								trimStartVal = e.Location.Y;
							}
							else
							{
								isTrimDrag = false;
							}
						}
						break;
					case SKTouchAction.Released:
						if (e.Id == faderTouchId)
						{
							// A finished drag on a channel meter requests a full redraw so the
							// tick bitmap is repainted over the thumbs.
							requireFullRedraw = requireFullRedraw || ((IsBusOrOut == false) && isFaderDrag);

							isFaderDrag = false;
							currentIsFaderDrag = false;
							isFaderTouched = false;
							justReleased = true;

							faderStartVal = 0;
							startValX = 0;
							faderTouchId = -1;
							// Stamping the release time makes echoes of the final value that
							// arrive within 100 ms get dropped by faderValueChanged.
							lastFaderDrag = DateTime.Now;
						}
						else if (e.Id == trimTouchId)
						{
							requireFullRedraw = requireFullRedraw || ((IsBusOrOut == false) && isTrimDrag);

							isTrimDrag = false;
							currentIsTrimDrag = false;
							isTrimTouched = false;
							justReleased = true;

							trimStartVal = 0;
							startValX = 0;
							trimTouchId = -1;
							lastTrimDrag = DateTime.Now;
						}
						break;
					default:
						// Any other action, such as a cancel, clears every drag flag; the touch
						// ids keep their values, so later moves from that touch count only after a
						// new press.
						isFaderDrag = false;
						isTrimDrag = false;
						currentIsFaderDrag = false;
						currentIsTrimDrag = false;
						isFaderTouched = false;
						isTrimTouched = false;

						faderStartVal = 0;
						startValX = 0;
						break;
				}

				// Don't process other touch id's
				if (e.Id != faderTouchId && e.Id != trimTouchId)
				{
					// Calling Handled will block interaction between other meters
					e.Handled = true;
					// Released events also land here, because the owning id was just reset to -1.
					return;
				}

				// Values change only on a move that both belongs to a touched thumb and passed the
				// sensitivity threshold.
				if ((isFaderDrag && isFaderTouched) || (isTrimDrag && isTrimTouched))
				{
					if (e.Id == trimTouchId)
					{
						// The touch Y plus the press offset is the requested thumb top, clamped to
						// the travel from 0 to the view height in pixels minus one thumb.
						float tmpY = e.Location.Y + dragSlopTrim;
						if (tmpY < 0) tmpY = 0;
						if (tmpY > MeterView.Height * _scale - faderHeight) tmpY = (float)MeterView.Height * _scale - faderHeight;
						float fY = ((float)MeterView.Height * _scale - faderHeight);
						float fadeValue = (fY - tmpY) / fY;
						float valueRange = (maxTrim - minTrim);
						// fadeValue is 1 at the top and 0 at the bottom; with the default limits
						// 12 and 76 this gives -12 to 52, snapped to 0.5 steps by doubling,
						// rounding and halving.
						trimValue = fadeValue * valueRange - minTrim;
						trimValue *= 2;
						trimValue = (float)Math.Round(trimValue);
						trimValue /= 2;

						// The thumb position is recomputed from the snapped value so the thumb
						// lands on a step.
						fadeValue = (trimValue + minTrim) / valueRange;
						newYTrimPos = fY - fadeValue * fY;

						// The raw 0–1 position, not the snapped value, is mapped by MapValues onto
						// 0–16383 and clamped into that range.
						float newTrim = SpecialFunctions.MapValues(0, 1, 0, 16383, (fY - tmpY) / fY);
						int uitrim = (int)newTrim;
						uitrim = Math.Max(uitrim, 0);
						uitrim = Math.Min(uitrim, 16383);

						if (uitrim > 0)
						{
							int newMin = minTrim * 10;
							int newMax = maxTrim * 10;
							int newRange = newMax - newMin;

							// With limits 12 and 76 in tenths (120 to 760): uitrim 1000 gives 999
							// / 16382 × 640 = 39 after truncation, plus 120 is 159.
							int newVal = (int)(((float)(uitrim - 1) / (float)(16382)) * (float)(newRange)) + newMin;

							bool isNegative = newVal < 0;
							int tempVal = isNegative ? newVal * -1 : newVal;

							// The last tenth digit rounds to a half dB: 0–2 down, 3–6 to .5, 7–9
							// up, so 159 becomes 160, a trim of 16.0 dB; the sign is removed first
							// so negatives round the same way.
							int lastDigit = tempVal % 10;
							tempVal -= lastDigit;
							if (lastDigit >= 3 && lastDigit < 7) tempVal += 5;
							else if (lastDigit >= 7) tempVal += 10;

							newVal = isNegative ? tempVal * -1 : tempVal;

							trimValue = (float)newVal / 10;
						}

						// Push out to HAL
						requireFullRedraw |= (IsBusOrOut == false) && _trimEnabled && _fadersEnabled;
						// The raised value is the floored raw position, while the readout shows
						// the snapped dB value.
						TrimMoved(this, (UInt16)Math.Floor(newTrim));
						lastTrimDrag = DateTime.Now;
						// A position of 0 shows -Inf in the readout.
						DoTrimReadoutUpdate(uitrim <= 0);
					}
					else if (e.Id == faderTouchId)
					{
						// Same clamping as the trim branch, using the fader's own press offset.
						float tmpY = e.Location.Y + dragSlop;
						if (tmpY < 0) tmpY = 0;
						if (tmpY > MeterView.Height * _scale - faderHeight) tmpY = (float)MeterView.Height * _scale - faderHeight;
						float fY = ((float)MeterView.Height * _scale - faderHeight);
						float fadeValue = (fY - tmpY) / fY;
						float faderRange = IsOutputFader ? FaderRangeOutput : FaderRangeChannelBus;
						// For a channel fader with half steps, fadeValue 0.6 gives 0.6 × 56.5 -
						// 40.5 = -6.6.
						faderValue = fadeValue * faderRange - (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus);

						// -6.6 doubled is -13.2, rounds to -13 and halves to -6.5; Math.Round
						// rounds exact .5 ties to the even neighbor.
						if (IsHalfStep)
						{
							faderValue *= 2;
							faderValue = (float)Math.Round(faderValue);
							faderValue /= 2;
						}
						else
						{
							faderValue = (float)Math.Round(faderValue);    // Round to int values
						}

						requireFullRedraw |= (IsBusOrOut == false) && _trimEnabled && _fadersEnabled;

						// Push out to HAL
						fadeValue = (faderValue + (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus)) / faderRange;
						newYPos = fY - fadeValue * fY;

						// 2 Wire new fader values
						float minValue = (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus) * -1;
						float maxValue = IsOutputFader ? 0f : 16f;
						UInt16 faderValueTwoWire = (UInt16)(((faderValue - minValue) / (maxValue - minValue)) * 16383);
						FaderMoved(this, faderValueTwoWire);
						lastFaderDrag = DateTime.Now;
						DoFaderReadoutUpdate();
					}
				}

				MeterView.InvalidateSurface();
				e.Handled = true;
			}
			catch (Exception e2)
			{
				Crashes.TrackError(e2);
			}
		}

		/// <summary>
		/// Sizes the two limiter indicator rows of the vertical layout: 10 each when stacked, 20
		/// for post-fade when only it exists, otherwise both hidden; horizontal meters are left
		/// unchanged.
		/// </summary>
		public void AdjustLimiterHeights()
		{
			if (IsVertical)
			{
				if (NeedsStackedLimiterIndicators)
				{
					PostFadeRowHeight.Height = 10;
					PreFadeRowHeight.Height = 10;
				}
				else if (HasPostFadeLimiterIndicator && !HasPreFadeLimiterIndicator)
				{
					PostFadeRowHeight.Height = 20;
					PreFadeRowHeight.Height = 0;
				}
				else
				{
					PostFadeRowHeight.Height = 0;
					PreFadeRowHeight.Height = 0;
				}
			}
		}

		/// <summary>
		/// Occurs when layout has determined a new size or when the layout cycle requests a layout.   
		/// </summary>
		/// <param name="width"></param>
		/// <param name="height"></param>
		protected override void OnSizeAllocated(double width, double height)
		{
			// Rebuilds the stack's children when the orientation implied by the new size changes,
			// and once at first allocation.
			base.OnSizeAllocated(width, height);

			// Prevent size changed from being called early with no real values
			if (height < 0 || width < 0)
				return;

			if (IsVertical == false)
			{
				// Horizontal layout puts the meter first and the two indicators to its right, 20
				// wide each, or 10 wide and filling the height when stacked.
				if (MeterStack.Orientation != StackOrientation.Horizontal || _doInitialSize)
				{
					MeterStack.Orientation = StackOrientation.Horizontal;
					MeterStack.Children.Clear();

					PreFadeLimiterIndicator.HeightRequest = 20;
					PostFadeLimiterIndicator.HeightRequest = 20;

					MeterStack.Children.Add(MeterView);
					PreFadeLimiterIndicator.WidthRequest = 20;
					PostFadeLimiterIndicator.WidthRequest = 20;

					if (NeedsStackedLimiterIndicators)
					{
						PreFadeLimiterIndicator.WidthRequest = 10;
						PostFadeLimiterIndicator.WidthRequest = 10;
						PreFadeLimiterIndicator.VerticalOptions = LayoutOptions.FillAndExpand;
						PostFadeLimiterIndicator.VerticalOptions = LayoutOptions.FillAndExpand;
					}

					MeterStack.Children.Add(PreFadeLimiterIndicator);
					MeterStack.Children.Add(PostFadeLimiterIndicator);
				}
			}
			else
			{
				if (MeterStack.Orientation != StackOrientation.Vertical || _doInitialSize)
				{
					MeterStack.Orientation = StackOrientation.Vertical;
					MeterStack.Children.Clear();
					// The vertical layout reserves 35 units from widths above 35 before sizing the
					// indicator column.
					if (width > 35)
					{
						width -= 35;
					}

					IndCol.Width = width;
					MeterStack.Children.Add(IndGrid);
					MeterStack.Children.Add(MeterView);
				}

				if (MeterStack.Orientation == StackOrientation.Vertical || _doInitialSize)
				{
					if (IsBusOrOut)
					{
						PostFadeLimiterIndicator.HorizontalOptions = LayoutOptions.Start;
						// Bus and output meters size their post-fade indicator from the remaining
						// width minus two limiter columns.
						PostFadeLimiterIndicator.WidthRequest = width - (LimCol.Width.Value * 2) + 5;
					}
				}

				if (In12ChannelView && _doInitialSize)
				{
					PreFadeLimiterIndicator.HorizontalOptions = LayoutOptions.Start;
					PostFadeLimiterIndicator.HorizontalOptions = LayoutOptions.Start;

					PreFadeLimiterIndicator.WidthRequest = IndCol.Width.Value;
					PostFadeLimiterIndicator.WidthRequest = IndCol.Width.Value;
				}
			}
			// Later allocations rebuild only if the orientation actually changes.
			_doInitialSize = false;
		}

		/// <summary>
		/// Vertical meters span 51 dB (from -50 to +1 after clamping) so the scale lines up with
		/// the output fader range; horizontal meters use 50, which puts +1 dB just past the right
		/// edge.
		/// </summary>
		private float _meterRange => (IsVertical ? FaderRangeOutput : 50f);	// Height of meter from bottom to top in dB
		/// <summary>
		/// Band positions are kept per orientation in the static fields, matching the shared
		/// bitmaps they were measured from.
		/// </summary>
		private float MaxGreenPos
		{
			get => IsVertical ? _maxGreenPosVert : _maxGreenPosHorz;
			set { if (IsVertical) _maxGreenPosVert = value; else _maxGreenPosHorz = value; }
		}
		private float MaxYellowPos
		{
			get => IsVertical ? _maxYellowPosVert : _maxYellowPosHorz;
			set { if (IsVertical) _maxYellowPosVert = value; else _maxYellowPosHorz = value; }
		}
		private float MaxOrangePos
		{
			get => IsVertical ? _maxOrangePosVert : _maxOrangePosHorz;
			set { if (IsVertical) _maxOrangePosVert = value; else _maxOrangePosHorz = value; }
		}
		protected override void OnParentSet()
		{
			base.OnParentSet();
		}

		/// <summary>
		/// Changing either control's availability forces a full redraw so the thumb layout and
		/// ticks are repainted.
		/// </summary>
		public void SetFaderUsable(bool enabled)
		{
			_fadersEnabled = enabled;
			requireFullRedraw = true;
			MeterView.InvalidateSurface();
		}

		public void SetTrimUsable(bool enabled)
		{
			_trimEnabled = enabled;
			requireFullRedraw = true;
			MeterView.InvalidateSurface();
		}

		/// <summary>
		/// Square or taller-than-wide controls count as vertical.
		/// </summary>
		private bool IsVertical => Width <= Height;

		/// <summary>
		/// For example a 160 pixel canvas in an 80 unit view gives scale 2 and a border of 6
		/// pixels; the scale never drops below 1.
		/// </summary>
		private void SetScale(SKImageInfo info)
		{
			_scale = (info.Width) / (float)this.Width;

			if (_scale < 1)
			{
				_scale = 1;
			}

			borderScrub = _scale * 3;
		}

		/// <summary>
		/// Centers a strip at most 80 units wide: canvas 200 px at scale 2 gives totalW 160 and
		/// offset 20, right edge 160 - 30 + 20 = 150 and left edge 40 + 20 = 60, with 20 units left
		/// of the strip for labels and 15 right of it for ticks.
		/// </summary>
		private void setVertX(SKImageInfo info)
		{
			totalW = Math.Min(info.Width, VERTICAL_METER_MAX_WIDTH * _scale);
			vertXOffset = (info.Width - totalW) / 2;
			rightVertX = totalW - BIG_TICK_LENGTH * _scale + vertXOffset;
			leftVertX = 20 * _scale + vertXOffset;
			// Layout properties are set on the main thread; the indicator column then spans (150 -
			// 60) / 2 = 45 units.
			Device.BeginInvokeOnMainThread(() =>
			{
				if (rightVertX > leftVertX)
					IndCol.Width = (rightVertX - leftVertX) / _scale;
				LimCol.Width = 20;
				IndGrid.Margin = new Thickness(vertXOffset / _scale, 0, vertXOffset / _scale, 0);
			});
		}

		/// <summary>
		/// Vertical rects span the strip's width with start as the lower edge and end as the upper,
		/// since y grows downward; horizontal rects leave a 12 unit band at the top for numbers
		/// when DrawNumbers is set.
		/// </summary>
		private SKRect MakeMeterRect(float start, float end, SKImageInfo info)
		{
			if (IsVertical)
				return new SKRect(leftVertX, end, rightVertX, start);
			else
				return new SKRect(start, (DrawNumbers ? (12 * _scale + 1) : 0), end, info.Height);
		}

		private SKPoint MakeMeterPoint(float offset)
		{
			return IsVertical ? new SKPoint(0, offset) : new SKPoint(offset, 0);
		}

		private SKBitmap BackgroundBitmap
		{
			get
			{
				if (IsVertical)
					return _meterBackgroundVert;
				return DrawNumbers ? _meterbackgroundHorzHasNumbers : _meterBackgroundHorz;
			}
			set
			{
				if (IsVertical)
				{
					if (_meterBackgroundVert != value)
					{
						_meterBackgroundVert?.Dispose();
						_meterBackgroundVert = value;
					}
				}
				else
				{
					if (_meterBackgroundHorz != value && !DrawNumbers)
					{
						_meterBackgroundHorz?.Dispose();
						_meterBackgroundHorz = value;
					}
					else
					{
						_meterbackgroundHorzHasNumbers?.Dispose();
						_meterbackgroundHorzHasNumbers = value;
					}
				}
			}
		}

		private SKBitmap TicksBitmap
		{
			get
			{
				if (IsVertical)
					return _meterTicksVert;
				return DrawNumbers ? _meterTicksHorzHasNumbers : _meterTicksHorz;
			}
			set
			{
				if (IsVertical)
				{
					if (_meterTicksVert != value)
					{
						_meterTicksVert?.Dispose();
						_meterTicksVert = value;
					}
				}
				else
				{
					if (DrawNumbers == false)
					{
						if (_meterTicksHorz != value)
						{
							_meterTicksHorz?.Dispose();
							_meterTicksHorz = value;
						}
					}
					else
					{
						if (_meterTicksHorzHasNumbers != value)
						{
							_meterTicksHorzHasNumbers?.Dispose();
							_meterTicksHorzHasNumbers = value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Clamps to -50..+1 dB and measures from -50: on a vertical canvas 510 pixels high, -20 dB
		/// gives 510 × (1 - 30/51) = 210; on a horizontal canvas 500 wide it gives 500 × 30/50 =
		/// 300.
		/// </summary>
		private float DBtoPos(float dB, SKImageInfo info)
		{
			dB = Math.Min(_meterRMSMax, dB);
			dB = Math.Max(_meterRMSMin, dB);
			float relativeDB = dB - _meterRMSMin;
			if (IsVertical)
				return info.Height * (1 - (relativeDB / _meterRange));   // Flip the orientation of the dB value for vertical meters
			return info.Width * (relativeDB / _meterRange);
		}

		private int MeterUpdateValueToPos(byte value, SKImageInfo info)
		{
			// On a vertical meter byte 255 maps to 0 dB and byte 204 to 0.8 × 51 - 51 = -10.2 dB;
			// byte 0 gives -51, which DBtoPos clamps to -50.
			float db = (value / 255f) * _meterRange - _meterRange; // Xlate 0-255 to value in dB
			return (int)DBtoPos(db, info);
		}

		/// <summary>
		/// The marker is 3 pixels per pixel-per-unit tall on vertical meters and 6 wide on
		/// horizontal ones, with the ratio floored at 1.
		/// </summary>
		private float GetPeakIndicatorSize(double s)
		{
			s = Math.Max(1, s);
			return (float)(IsVertical ? (3 * s) : (6 * s));
		}

		/// <summary>
		/// Vertical meters pick the color from where the marker sits, smaller y being higher, using
		/// the band tops recorded with the background; horizontal meters compare the raw peak byte
		/// instead.
		/// </summary>
		private SKColor GetPeakIndicatorColor(float pos)
		{
			if (IsVertical)
			{
				if (pos < MaxYellowPos) return _orange;
				if (pos < MaxGreenPos) return _yellow;
			}
			else
			{
				if (MeterUpdateInfo.Peak > 193) return _orange;
				if (MeterUpdateInfo.Peak > 153) return _yellow;
			}
			return _green;
		}

		/// <summary>
		/// Builds the three colored bands into a bitmap the size of the meter rect and records each
		/// band's top edge in MaxGreenPos, MaxYellowPos and MaxOrangePos.
		/// </summary>
		private void MakeMeterBackgroundBitmap(SKImageInfo info)
		{
			SKRect r = MakeMeterBackgroundRect(info);
			SKBitmap bitmap = new SKBitmap(new SKImageInfo((int)r.Width, (int)r.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
			using (SKCanvas canvas = new SKCanvas(bitmap))
			{
				float start = DBtoPos(_meterRMSMin, info);
				float end = DBtoPos(_maxGreenRMS, info);
				MaxGreenPos = end;
				SKRect rect = MakeMeterRect(start, end, info);
				SKColor[] colors = new SKColor[] { _bottomStart, _bottomEnd };
				using (SKShader shader = SKShader.CreateLinearGradient(
													MakeMeterPoint(start),
													MakeMeterPoint(end),
													colors, null, SKShaderTileMode.Clamp))
				using (SKPaint paint = new SKPaint { Shader = shader })
				{
					// rect is relative to total canvas, not to the actual image. Offset it so it starts at 0,0 since
					// the bitmap only contains this one indicator.
					if (IsVertical)
						rect.Offset(-rect.Left, 0);
					else
						rect.Offset(0, -rect.Top);
					canvas.DrawRect(rect, paint);
				}
				// Each band begins where the previous one ended.
				start = end;
				end = DBtoPos(_maxYellowRMS, info);
				MaxYellowPos = end;
				rect = MakeMeterRect(start, end, info);
				colors = new SKColor[] { _middleStart, _middleEnd };
				using (SKShader shader = SKShader.CreateLinearGradient(
													MakeMeterPoint(start),
													MakeMeterPoint(end),
													colors, null, SKShaderTileMode.Clamp))
				using (SKPaint paint = new SKPaint { Shader = shader })
				{
					if (IsVertical)
						rect.Offset(-rect.Left, 0);
					else
						rect.Offset(0, -rect.Top);
					canvas.DrawRect(rect, paint);
				}
				start = end;
				end = DBtoPos(_maxOrangeRMS, info);
				MaxOrangePos = end;
				rect = MakeMeterRect(start, end, info);
				colors = new SKColor[] { _topStart, _topEnd };
				using (SKShader shader = SKShader.CreateLinearGradient(
													MakeMeterPoint(start),
													MakeMeterPoint(end),
													colors, null, SKShaderTileMode.Clamp))
				using (SKPaint paint = new SKPaint { Shader = shader })
				{
					if (IsVertical)
						rect.Offset(-rect.Left, 0);
					else
						rect.Offset(0, -rect.Top);
					canvas.DrawRect(rect, paint);
				}
			}
			BackgroundBitmap = bitmap;
		}

		/// <summary>
		/// Replaces the fader bitmaps and sets faderHeight to a ninth of the canvas height with
		/// integer division, so 905 pixels gives 1810 / 18 = 100; FaderWidth is the meter strip's
		/// width.
		/// </summary>
		private void MakeFaderBitmaps(SKImageInfo info)
		{
			if (FaderBackgroundBitmap != null)
			{
				FaderBackgroundBitmap.Dispose();
				FaderBackgroundBitmap = null;
			}

			if (FaderThumbBitmap != null)
			{
				FaderThumbBitmap.Dispose();
				FaderThumbBitmap = null;
			}

			// Draw up a Fader Background
			SKBitmap bitmap = new SKBitmap(info);
			using (SKCanvas canvas = new SKCanvas(bitmap))
			{
				canvas.Clear(SKColors.Transparent);
			}

			FaderBackgroundBitmap = bitmap;

			faderHeight = (float)((2 * info.Height) / 18);
			FaderWidthOffset = 0;
			SKRect faderRect = MakeMeterRect(0, faderHeight, info);
			FaderWidth = faderRect.Width;
			bitmap = new SKBitmap(info);
			using (SKCanvas canvas = new SKCanvas(bitmap))
			{
				canvas.Clear(SKColors.Transparent);

				using SKPaint paint = new SKPaint
				{
					Color = SKColors.White.WithAlpha(128),
					StrokeWidth = 1
				};

				SKRect lilRect = new SKRect(0, 0, FaderWidth, faderHeight);
				SKRoundRect lilRectRound = new SKRoundRect(lilRect, 7, 7);

				canvas.DrawRoundRect(lilRectRound, paint);
			}

			FaderThumbBitmap = bitmap;
		}

		/// <summary>
		/// Draws tick marks and dB labels into a transparent canvas-sized bitmap: vertical meters
		/// get ticks to the right of the strip and labels to its left, while horizontal meters get
		/// short ticks and a label above every tick, small ones included.
		/// </summary>
		private void MakeMeterTicksBitmap(SKImageInfo info)
		{
			SKBitmap bitmap = new SKBitmap(info);
			using (SKCanvas canvas = new SKCanvas(bitmap))
			{
				canvas.Clear(SKColors.Transparent);

				float bigTickLength = BIG_TICK_LENGTH * _scale;
				float smallTickLength = SMALL_TICK_LENGTH * _scale;
				float tickSize = (float)(1 * _scale);
				float textSize = (float)Device.GetNamedSize(NamedSize.Micro, typeof(Label)) * _scale;
				using (SKPaint tickPaint = new SKPaint
				{
					Color = SKColors.LightGray,
					StrokeWidth = tickSize,
					TextSize = textSize
				})
				{
					float[] tickVals = new float[] { _meterRMSMin, -40, -30, _maxGreenRMS, _maxYellowRMS, _maxOrangeRMS };
					float[] smallTickVals = new float[] { -45, -35, -25, -16, -9, -6, -3 };
					float[] textDrawVals = new float[] { _meterRMSMin, -40, -30, _maxGreenRMS, _maxYellowRMS, -6, _maxOrangeRMS };
					// Vertical ticks start at the strip's right edge and extend into the 15 unit
					// margin set by setVertX.
					float val = rightVertX;
					foreach (float v in tickVals)
					{
						float pos = DBtoPos(v, info);
						if (IsVertical)
						{
							SKPoint p1 = new SKPoint(val, pos);
							SKPoint p2 = new SKPoint(val + bigTickLength, pos);
							canvas.DrawLine(p1, p2, tickPaint);
						}
						else
						{
							SKPoint p1 = new SKPoint(pos, 0);
							SKPoint p2 = new SKPoint(pos, 2);
							canvas.DrawLine(p1, p2, tickPaint);
							p1 = new SKPoint(pos, 11 * _scale);
							p2 = new SKPoint(pos, 12 * _scale);
							canvas.DrawLine(p1, p2, tickPaint);

							float textHeight = 9 * _scale;

							float textPos = DBtoPos(v, info);
							// Labels are shifted left to sit centered on their tick: 6 units for
							// values above -10, 9 for the rest above -50, while -50 at the left
							// edge stays put.
							if ((int)v > -10)
								textPos -= 6 * _scale;
							else if ((int)v > -50)
								textPos -= 9 * _scale;

							canvas.DrawText($"{v}", textPos, textHeight, tickPaint);
						}
					}

					foreach (float v in smallTickVals)
					{
						float pos = DBtoPos(v, info);
						if (IsVertical)
						{
							SKPoint p1 = new SKPoint(val, pos);
							SKPoint p2 = new SKPoint(val + smallTickLength, pos);
							canvas.DrawLine(p1, p2, tickPaint);
						}
						else
						{
							SKPoint p1 = new SKPoint(pos, 0);
							SKPoint p2 = new SKPoint(pos, 2);
							canvas.DrawLine(p1, p2, tickPaint);
							p1 = new SKPoint(pos, 11 * _scale);
							p2 = new SKPoint(pos, 12 * _scale);
							canvas.DrawLine(p1, p2, tickPaint);

							float textHeight = 9 * _scale;

							float textPos = DBtoPos(v, info);
							if ((int)v > -10)
								textPos -= 6 * _scale;
							else if ((int)v > -50)
								textPos -= 9 * _scale;

							canvas.DrawText($"{v}", textPos, textHeight, tickPaint);
						}
					}

					// Labels sit in the 20 unit margin left of the strip; 0 and values above -10
					// move right for their shorter text, and all but the -50 label move down 4
					// units to center on the tick.
					foreach (float v in textDrawVals)
					{
						if (IsVertical)
						{
							float pos = DBtoPos(v, info);
							float left = leftVertX - (20 * _scale);
							if ((int)v == 0)
							{
								pos += 4 * _scale;
								left += 9 * _scale;
							}
							else if (v > -10)
							{
								left += 5 * _scale;
								pos += 4 * _scale;
							}
							else if ((int)v != ((int)textDrawVals[0]))
							{
								pos += 4 * _scale;
							}

							canvas.DrawText($"{v}", left, pos, tickPaint);
						}
					}
				}
			}

			TicksBitmap = bitmap;
		}

		private SKRect MakeMeterBackgroundRect(SKImageInfo info)
		{
			return MakeMeterRect(DBtoPos(_meterRMSMin, info), DBtoPos(_meterRMSMax, info), info);
		}

		/// <summary>
		/// Rebuilds any bitmap that is missing or sized differently from the canvas and returns
		/// false if anything was rebuilt, which forces the ticks to be drawn this frame.
		/// </summary>
		private bool ValidateBitmapCache(SKImageInfo info)
		{
			// Verify the meter background image is in place
			bool wasCached = true;
			SKRect rect = MakeMeterBackgroundRect(info);

			// Make sure our background image exists and is the correct size
			if (BackgroundBitmap == null || BackgroundBitmap.Width != (int)rect.Width || BackgroundBitmap.Height != (int)rect.Height)
			{
				MakeMeterBackgroundBitmap(info);
				wasCached = false;
			}

			// Make sure our Tick marker bitmap is there and the correct size
			if (TicksBitmap == null || TicksBitmap.Width != info.Width || TicksBitmap.Height != info.Height)
			{
				MakeMeterTicksBitmap(info);
				wasCached = false;
			}

			// Make sure our Fader images are there and the correct size
			if (FaderBackgroundBitmap == null || FaderBackgroundBitmap.Width != info.Width || FaderBackgroundBitmap.Height != info.Height ||
				FaderThumbBitmap == null || FaderThumbBitmap.Width != info.Width || FaderThumbBitmap.Height != info.Height)
			{
				MakeFaderBitmaps(info);
				wasCached = false;
			}

			return wasCached;
		}

		public bool IsOutputFader
		{
			get => (bool)GetValue(IsOutputFaderProperty);
			set => SetValue(IsOutputFaderProperty, value);
		}
		public static readonly BindableProperty IsOutputFaderProperty =
			BindableProperty.Create(nameof(IsOutputFader), typeof(bool), typeof(Meter), false, BindingMode.TwoWay);

		/// <summary>
		/// The half-step setting picks the bottom of the channel/bus range: -40.5 dB with half
		/// steps, -41 without.
		/// </summary>
		private float FaderRangeLowChannelBus => IsHalfStep ? FaderRangeLowChannelBusHalfStep : FaderRangeLowChannelBusNoHalfStep;
		private float FaderRangeLowOutput => FaderRangeOutput;

		public bool IsHalfStep
		{
			get => (bool)GetValue(IsHalfStepProperty);
			set => SetValue(IsHalfStepProperty, value);
		}
		public static readonly BindableProperty IsHalfStepProperty =
			BindableProperty.Create(nameof(IsHalfStep), typeof(bool), typeof(Meter), true, BindingMode.TwoWay);

		public bool NeedsStackedLimiterIndicators
		{
			get => (bool)GetValue(NeedsStackedLimiterIndicatorsProperty);
			set => SetValue(NeedsStackedLimiterIndicatorsProperty, value);
		}

		public static readonly BindableProperty NeedsStackedLimiterIndicatorsProperty =
			BindableProperty.Create(nameof(NeedsStackedLimiterIndicators), typeof(bool), typeof(Meter), false, BindingMode.TwoWay);

		public bool HasPreFadeLimiterIndicator
		{
			get => (bool)GetValue(HasPreFadeLimiterIndicatorProperty);
			set
			{
				SetValue(HasPreFadeLimiterIndicatorProperty, value);
				// The indicator flag is recomputed only when a value is assigned through this
				// setter; values set with SetValue on the bindable property skip it.
				ShowLimiterLabelIndicator = (HasPostFadeLimiterIndicator || HasPreFadeLimiterIndicator);
			}
		}

		public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty =
			BindableProperty.Create(nameof(HasPreFadeLimiterIndicator), typeof(bool), typeof(Meter), false, BindingMode.TwoWay);

		public bool HasPostFadeLimiterIndicator
		{
			get => (bool)GetValue(HasPostFadeLimiterIndicatorProperty);
			set
			{
				SetValue(HasPostFadeLimiterIndicatorProperty, value);
				ShowLimiterLabelIndicator = (HasPostFadeLimiterIndicator || HasPreFadeLimiterIndicator);
			}
		}

		public static readonly BindableProperty HasPostFadeLimiterIndicatorProperty =
	BindableProperty.Create(nameof(HasPostFadeLimiterIndicator), typeof(bool), typeof(Meter), true, BindingMode.TwoWay);

		public bool ShowLimiterLabelIndicator
		{
			get => (bool)GetValue(ShowLimiterLabelIndicatorProperty);
			private set => SetValue(ShowLimiterLabelIndicatorProperty, value);
		}

		public static readonly BindableProperty ShowLimiterLabelIndicatorProperty =
			BindableProperty.Create(nameof(ShowLimiterLabelIndicator), typeof(bool), typeof(Meter), true, BindingMode.TwoWay);

		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);
		}

		/// <summary>
		/// Maps a value in 0–16383 from elsewhere (or a local one when localUpdate is true) to dB
		/// and a thumb position, and repaints only when the position changes.
		/// </summary>
		public void faderValueChanged(float value, bool localUpdate)
		{
			// Determine working range
			float faderRange = IsOutputFader ? FaderRangeOutput : FaderRangeChannelBus;

			// Map our 14-bit value to our working range
			float newFaderValue = ((value / 16383f) * faderRange) - (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus);

			// For a channel fader with half steps, 16383 gives 56.5 - 40.5 = 16 dB and 0 gives
			// -40.5 dB, which the readout shows as -Inf.
			if (IsHalfStep)
			{
				newFaderValue *= 2;
				newFaderValue = (float)Math.Round(newFaderValue);
				newFaderValue /= 2;
			}
			else
			{
				newFaderValue = (float)Math.Round(newFaderValue);    // Round to int values
			}

			if (localUpdate == false)
			{
				// Values from elsewhere within 100 ms of the last local change are dropped, so
				// echoes of earlier drag values do not pull the thumb back mid-drag.
				if ((DateTime.Now - lastFaderDrag).TotalMilliseconds < 100)
				{
					faderUpdateIgnored = true;
					faderUpdateIgnoredTime = DateTime.Now;
					return;
				}
			}
			else
			{
				lastFaderDrag = DateTime.Now;
			}
			faderUpdateIgnored = false;
			justReleased = false;
			faderValue = newFaderValue;
			// Convert it to a new location
			float fadeValue = (float)MeterView.Height * _scale - faderHeight;
			float faderQuotient = (faderValue + (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus)) / faderRange;
			float pos = (fadeValue - (faderQuotient * fadeValue));

			// It's worth a redraw
			if (pos != newYPos)
			{
				newYPos = pos;
				wasFaderValueChanged = true;

				DoFaderReadoutUpdate();

				requireFullRedraw |= (IsBusOrOut == false && _fadersEnabled && _trimEnabled);

				MeterView.InvalidateSurface();
			}
		}

		/// <summary>
		/// Mirrors faderValueChanged for trim, using the same half-dB tenths rounding as the touch
		/// handler, with 0 shown as -Inf.
		/// </summary>
		public void trimValueChanged(float value, bool localUpdate)
		{
			float trimValueForScriptQuotient = 0;

			int uitrim = (int)value;
			uitrim = Math.Max(uitrim, 0);
			uitrim = Math.Min(uitrim, 16383);

			if (uitrim > 0)
			{
				int newMin = minTrim * 10;
				int newMax = maxTrim * 10;
				int newRange = newMax - newMin;

				int newVal = (int)(((float)(uitrim - 1) / (float)(16382)) * (float)(newRange)) + newMin;

				bool isNegative = newVal < 0;
				int tempVal = isNegative ? newVal * -1 : newVal;

				int lastDigit = tempVal % 10;
				tempVal -= lastDigit;
				if (lastDigit >= 3 && lastDigit < 7) tempVal += 5;
				else if (lastDigit >= 7) tempVal += 10;

				newVal = isNegative ? tempVal * -1 : tempVal;

				trimValueForScriptQuotient = (float)newVal / 10;
			}

			if (localUpdate == false)
			{
				if ((DateTime.Now - lastTrimDrag).TotalMilliseconds < 100)
				{
					trimUpdateIgnored = true;
					trimUpdateIgnoredTime = DateTime.Now;
					return;
				}
			}
			else
			{
				lastTrimDrag = DateTime.Now;
			}

			trimUpdateIgnored = false;

			justReleased = false;

			trimValue = trimValueForScriptQuotient;

			float fadeValue = (float)MeterView.Height * _scale - faderHeight;
			// MapValues maps uitrim from 0–16383 onto 1–0, which scaled by the travel gives the
			// thumb top.
			float faderQuotient = SpecialFunctions.MapValues(0, 16383, 1, 0, uitrim) * fadeValue;

			float pos = faderQuotient;
			if (pos != newYTrimPos)
			{
				newYTrimPos = pos;
				wasTrimValueChanged = true;
				DoTrimReadoutUpdate(uitrim <= 0);

				requireFullRedraw |= (IsBusOrOut == false && _fadersEnabled && _trimEnabled);

				MeterView.InvalidateSurface();
			}
		}

		public void trimRangeUpdated(int min, int max)
		{
			// Inputs are in tenths of a dB and integer division truncates, so 125 becomes 12.
			minTrim = min / 10;
			maxTrim = max / 10;
		}

		private void DoFaderReadoutUpdate()
		{
			string readoutStr = "-Inf";
			// Values below one tenth above the bottom of the range show -Inf: for a channel fader
			// with half steps the limit is -40.4, so -40.5 shows -Inf; others show as, for
			// example, " -6.5 dB", right-aligned in five characters.
			float minFaderRange = (float)-((IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus) - 0.1);
			if (faderValue >= minFaderRange)
			{
				readoutStr = $"{faderValue,5:0.0} dB";
			}
			UpdateFaderReadout(this, readoutStr);
			needsReverting = true;
			lastFaderReadoutUpdate = DateTime.Now;
		}

		private void DoTrimReadoutUpdate(bool negInf = false)
		{
			string readoutStr = "-Inf";
			if (!negInf)
			{
				readoutStr = $"{trimValue,5:0.0} dB";
			}
			UpdateFaderReadout(this, readoutStr);
			needsReverting = true;
			lastFaderReadoutUpdate = DateTime.Now;
		}

		/// <summary>
		/// Replaces the levels with a fresh MeterUpdateInfo for the same channel and signal type
		/// and runs it through Update.
		/// </summary>
		public void Clear()
		{
			MeterUpdateInfo = new MeterUpdateInfo(MeterUpdateInfo.Channel, MeterUpdateInfo.SignalType);
			Update(MeterUpdateInfo);
		}

		public void Update(MeterUpdateInfo info)
		{
			// Reverts the readout once 2 s pass since the last readout change, then repaints and
			// sets the limiter colors; a clip turns both indicators orange and skips the limiter
			// checks.
			MeterUpdateInfo = info;

			// Put the normal readout back once nothing has changed for a while
			if (lastFaderReadoutUpdate.AddMilliseconds(2000).CompareTo(DateTime.Now) < 0 && needsReverting)
			{
				needsReverting = false;
				RevertFaderReadout(this, null);
			}

			MeterView.InvalidateSurface();

			if (MeterUpdateInfo.Clipped)
			{
				PostFadeLimiterIndicator.Color = _orange.ToFormsColor();
				PreFadeLimiterIndicator.Color = _orange.ToFormsColor();
				return;
			}

			if (MeterUpdateInfo.PostFadeLimited)
			{
				PostFadeLimiterIndicator.Color = _yellow.ToFormsColor();
			}
			else
			{
				PostFadeLimiterIndicator.Color = Color.Black;
			}

			if (MeterUpdateInfo.PreFadeLimited)
			{
				PreFadeLimiterIndicator.Color = Color.FromRgb(254, 242, 102);
			}
			else
			{
				PreFadeLimiterIndicator.Color = Color.Black;
			}
		}

		private void MeterView_PaintSurface(object sender, SKPaintSurfaceEventArgs e) 
		{
			// Recomputes scale and strip edges on the first paint and whenever the canvas width
			// changes; _cachedInfo starts with width 0, so the first paint always does this.
			info = e.Info;
			meterWidth = info.Width;
			bool updateScale = false;
			if (_scale < 0 || info.Width != _cachedInfo.Width)
			{
				SetScale(info);
				updateScale = true;
			}

			if (rightVertX < 0 || info.Width != _cachedInfo.Width)
			{
				setVertX(info);
				updateScale = true;
			}

			if (updateScale)
			{
				_cachedInfo = info;
			}

			SKSurface surface = e.Surface;
			canvas = surface.Canvas;

			// After a full redraw request the counter is 2; the next paint drops it to 1 and the
			// one after to 0, which forces another full redraw and parks it at -1.
			trailingRedraw -= trailingRedraw > 0 ? 1 : 0;

			if (requireFullRedraw)
			{
				trailingRedraw = 2;
			}

			if (trailingRedraw == 0)
			{
				requireFullRedraw = true;
				trailingRedraw = -1;
			}

			// While a thumb is dragged with both controls shown, every frame is a full redraw.
			if (_fadersEnabled && _trimEnabled) 
			{
				if (isFaderDrag || isTrimDrag) 
				{ 
					requireFullRedraw = true; 
				}
			}

			if (requireFullRedraw)
				canvas.Clear();

			bool wasCached = ValidateBitmapCache(info);

			SKRect rect = MakeMeterBackgroundRect(info);
			canvas.DrawBitmap(BackgroundBitmap, rect);

			// Draw meter update
			float pos = MeterUpdateValueToPos(MeterUpdateInfo.RMS, info);
			// Everything between the RMS level and the 0 dB point is painted black over the
			// colored bands, leaving only the lit part visible.
			top = MeterUpdateValueToPos(255, info);
			meterHeight = top - pos;
			rect = MakeMeterRect(pos, top, info);
			// Fill the non-lit up volume with black
			using (SKPaint blackPaint = new SKPaint { Color = SKColors.Black })
			{
				canvas.DrawRect(rect, blackPaint);
			}

			// This acts as our peak hold indicator
			pos = MeterUpdateValueToPos(MeterUpdateInfo.Peak, info);
			// At 2 pixels per unit a vertical marker is 6 pixels tall; vertical markers are moved
			// down by their height so they hang below the peak level.
			float peakIndicatorSize = GetPeakIndicatorSize(info.Width / Width);
			if (IsVertical)
				pos += peakIndicatorSize;
			rect = MakeMeterRect(pos - peakIndicatorSize, pos, info);
			using (SKPaint peakPaint = new SKPaint { Color = GetPeakIndicatorColor(pos) })
			{
				canvas.DrawRect(rect, peakPaint);
			}

			// Draw meter overlay

			if (requireFullRedraw)
			{
				// Draw the ticks last
				SKPoint bitmapPos = new SKPoint(0, 0);
				canvas.DrawBitmap(TicksBitmap, bitmapPos);
			}
			else
			{
				// Only draw the ticks once if they are drawn.. It's a waste otherwise
				if (DrawNumbers || (_fadersEnabled && _trimEnabled && isFaderDrag && !IsBusOrOut))
				{
					// Without a full redraw, ticks are redrawn only when numbers are drawn or a
					// channel fader is dragged, and then only on Android, after a bitmap rebuild
					// or during a drag with both controls shown.
					if (requireFullRedraw ||
						Device.RuntimePlatform == "Android" ||
						!wasCached ||
						(_fadersEnabled && _trimEnabled && (isFaderDrag || isTrimDrag)))
					{
						// Draw the ticks last
						SKPoint bitmapPos = new SKPoint(0, 0);
						canvas.DrawBitmap(TicksBitmap, bitmapPos);
					}
				}
			}
			requireFullRedraw = false;

			// Fader enabled?
			if (_fadersEnabled == false && _trimEnabled == false)
				return;

			// Vertical meters, or any meter after a value change, clamp the thumb tops to between
			// two border widths from the top and the bottom of the travel before copying them to
			// faderY and trimY.
			if (IsVertical || wasFaderValueChanged || wasTrimValueChanged)
			{
				if (_trimEnabled && !IsBusOrOut)
				{
					if (newYTrimPos < borderScrub * 2)
					{
						newYTrimPos = borderScrub * 2;
					}
					else if (newYTrimPos > (float)MeterView.Height * _scale - faderHeight)
					{
						newYTrimPos = (float)MeterView.Height * _scale - faderHeight;
					}

					trimY = newYTrimPos;
				}

				if (newYPos < borderScrub * 2)
				{
					newYPos = borderScrub * 2;
				}
				else if (newYPos > (float)MeterView.Height * _scale - faderHeight)
				{
					newYPos = (float)MeterView.Height * _scale - faderHeight;
				}

				if (wasFaderValueChanged)
				{
					wasFaderValueChanged = false;
				}

				if (wasTrimValueChanged)
				{
					wasTrimValueChanged = false;
				}

				faderY = newYPos;
			}
			else
			{
				faderY = newYPos;
				trimY = newYTrimPos;
			}

			// A linked channel draws its thumbs with reduced saturation and a gray outline instead
			// of white.
			bool isLinked = LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool linked_out) && linked_out;

			SKColor yellow = _yellow;
			SKColor green = _green;
			SKColor backer = SKColors.White;

			if (isLinked)
			{
				yellow.ToHsl(out float h, out float s, out float l);
				yellow = SKColor.FromHsl(h, s / 2f, l);

				green.ToHsl(out h, out s, out l);
				green = SKColor.FromHsl(h, s / 4f, l);

				backer = SKColors.Gray;
			}

			if (IsVertical)
			{
				SKPaint lilRectPaint = new SKPaint
				{
					Color = yellow,
					StrokeWidth = 1
				};

				SKPaint trimRectPaint = new SKPaint
				{
					Color = green,
					StrokeWidth = 1
				};

				// The thumb's left edge is the strip's left edge less half of FaderWidthOffset,
				// rounded up.
				float leftFaderW = leftVertX - (float)Math.Ceiling(FaderWidthOffset / 2f);
				// One full-width thumb is drawn when only one control applies: the trim thumb when
				// trim is enabled on a channel meter, otherwise the fader thumb.
				if ((_fadersEnabled && !_trimEnabled) || (!_fadersEnabled && _trimEnabled && !IsBusOrOut) || (_fadersEnabled && IsBusOrOut))
				{
					// Width and height are shrunk by the outline width for drawing and restored
					// below, so touch hit-tests and the next frame see full-size values.
					FaderWidth -= borderScrub * 2;
					faderHeight -= borderScrub * 2;

					float yToUse = _trimEnabled && !IsBusOrOut ? trimY : faderY;
					SKPaint colToUse = _trimEnabled && !IsBusOrOut ? trimRectPaint : lilRectPaint;

					SKRect lilRect = new SKRect(leftFaderW + borderScrub + borderScrub, yToUse, leftFaderW + FaderWidth, yToUse + faderHeight);

					using SKPaint lilOutlinePaint = new SKPaint
					{
						Color = backer,
						StrokeWidth = borderScrub * 2,
						Style = SKPaintStyle.Stroke
					};
					SKRect lilRectOutline = new SKRect(leftFaderW + borderScrub, yToUse - borderScrub, leftFaderW + FaderWidth + borderScrub, yToUse + faderHeight + borderScrub);
					SKRoundRect lilRectOutlineRound = new SKRoundRect(lilRectOutline, 5, 5);

					canvas.DrawRect(lilRect, colToUse);
					canvas.DrawRoundRect(lilRectOutlineRound, lilOutlinePaint);

					FaderWidth += borderScrub * 2;
					faderHeight += borderScrub * 2;
				}
				else if (_fadersEnabled && _trimEnabled && !IsBusOrOut)
				{
					// With both controls the trim thumb takes the left half and the fader the
					// right, separated by a 14 unit gap at the midpoint and extending 20 units
					// into each margin; the 12-channel view trims one more border width off.
					float trimWidth = borderScrub * 3;
					if (In12ChannelView)
					{
						trimWidth += borderScrub * 1;
					}

					FaderWidth -= trimWidth;
					faderHeight -= borderScrub * 2;

					using SKPaint lilOutlinePaint = new SKPaint
					{
						Color = backer,
						StrokeWidth = borderScrub * 2,
						Style = SKPaintStyle.Stroke
					};
					SKRect lilRect = new SKRect(leftVertX - (20 * _scale) + (borderScrub * 3), trimY, leftFaderW + (FaderWidth / 2) - (_scale * 7), trimY + faderHeight);
					SKRect lilRectOutline = new SKRect(leftVertX - (20 * _scale) + (borderScrub * 2), trimY - borderScrub, leftFaderW + (FaderWidth / 2) - (_scale * 7) + borderScrub, trimY + faderHeight + borderScrub);
					canvas.DrawRect(lilRect, trimRectPaint);
					canvas.DrawRoundRect(new SKRoundRect(lilRectOutline, 5, 5), lilOutlinePaint);

					lilRect = new SKRect(leftFaderW + (FaderWidth / 2) + (_scale * 7) + (borderScrub * 3), faderY, leftFaderW + FaderWidth + (20 * _scale), faderY + faderHeight);
					lilRectOutline = new SKRect(leftFaderW + (FaderWidth / 2) + (_scale * 7) + (borderScrub * 2), faderY - borderScrub, leftFaderW + FaderWidth + (20 * _scale) + borderScrub, faderY + faderHeight + borderScrub);
					canvas.DrawRect(lilRect, lilRectPaint);
					canvas.DrawRoundRect(new SKRoundRect(lilRectOutline, 5, 5), lilOutlinePaint);

					FaderWidth += trimWidth;
					faderHeight += borderScrub * 2;
				}

				lilRectPaint.Dispose();
				trimRectPaint.Dispose();
			}
		}
	}
}
