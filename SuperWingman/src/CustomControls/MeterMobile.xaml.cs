/*
 * Renders a level meter for one channel on a SkiaSharp canvas, laid out horizontally or vertically
 * depending on whether the view is wider than it is tall. It also overlays a draggable fader thumb
 * whose position maps to a 0–16383 value raised through FaderMoved. Update stores the latest
 * levels and limiter flags and requests a repaint. The paint handler recomputes scale and layout
 * once OnSizeAllocated marks them stale, rebuilds cached bitmaps when sizes change, then draws
 * bands, level, peak, labels and thumb. The touch handler reads faderX, faderWidth, scale and info
 * left by the last paint, and shares lastDrag with faderValueChanged so incoming values within 100
 * ms of a local drag are ignored.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.Utilities;
using SuperWingman.Graphics;
using SuperWingman.ViewModels;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MeterMobile : ContentView
    {
        #region Declarations
        /// <summary>
        /// When true, the horizontal meter reserves a strip of 10 × scale + 1 pixels above the
        /// bars, selects the numbered background and tick caches, and lets the paint handler draw
        /// the tick bitmap.
        /// </summary>
        public bool DrawNumbers { get; set; } = true;
        private bool showDebugLines = false;
        private bool _doInitialSize = true;
        private bool _hasFader = true;
        private bool _fadersEnabled = true;
        /// <summary>
        /// A per-instance sequence number taken from the static _count in the constructor; the
        /// first meter built gets 1.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Touch id of the pointer currently followed, or -1 when none. Move and release events
        /// from other ids are ignored, and after a release the handler returns before the drag
        /// logic because the id no longer matches.
        /// </summary>
        private long myId = -1;
        /// <summary>
        /// Set when a press lands in the fader hit zone; cleared when the first move is more
        /// vertical than horizontal, on release, or by StopTrackingFaderDrag.
        /// </summary>
        private bool _isTouched = false;
        /// <summary>
        /// Becomes true only once a grabbed fader has moved more than dragSensitivity pixels; only
        /// then does the thumb follow the finger.
        /// </summary>
        private bool _isADrag = false;
        private static int _count = 0;

        /// <summary>
        /// Set on a press inside the fader hit zone and required before isADrag can become true, so
        /// a press elsewhere never turns into a drag.
        /// </summary>
        private bool currentIsADrag = false;
        /// <summary>
        /// Stays true until the first non-press event for the tracked touch, giving the first move
        /// a chance to cancel the fader grab by direction.
        /// </summary>
        private bool justPressed = false;
        private bool justReleased = false;
        /// <summary>
        /// Time of the last press; a release within tappedMaxTimeMs of it counts as a tap or swipe.
        /// Dragging resets it to DateTime's default value, which makes the elapsed time far exceed
        /// the limit, so a drag never also reports a tap.
        /// </summary>
        private DateTime tappedStartTime = DateTime.Now;
        /// <summary>
        /// X of the last point where drag movement was accepted; later movement is measured from it
        /// against dragSensitivity.
        /// </summary>
        private float startVal = 0;
        private float startValX = 0;
        /// <summary>
        /// The thumb's left edge in canvas pixels. Drags and faderValueChanged write it, and the
        /// paint handler copies it to faderX.
        /// </summary>
        private float newXPos = 0;
        /// <summary>
        /// Minimum horizontal travel in pixels before a grabbed fader starts dragging, recomputed
        /// on every touch from the canvas width.
        /// </summary>
        private float dragSensitivity = 0;
        /// <summary>
        /// faderX minus the press X, so the thumb keeps its offset from the finger instead of
        /// jumping its left edge under it.
        /// </summary>
        private float dragSlop = 0;
        /// <summary>
        /// Time of the last local fader movement. faderValueChanged ignores non-local values within
        /// 100 ms of it. A release without a held fader resets it to the default value, so that
        /// window closes at once.
        /// </summary>
        private DateTime lastDrag = new DateTime();

        /// <summary>
        /// Time of the last readout text change; Update raises RevertFaderReadout once 2000 ms have
        /// passed since it while needsReverting is set.
        /// </summary>
        private DateTime lastFaderReadoutUpdate = new DateTime();
        private bool needsReverting = false;

        private const uint tappedMaxTimeMs = 500;
        /// <summary>
        /// Swipe state: -1 means not tracking, 0 means waiting for the first vertical move beyond
        /// swipeThreshold, and 1 or more counts moves that keep going in swipeDirection. Presses
        /// set it to 0 on Android only, so swipes are detected only there.
        /// </summary>
        private int trackingSwipe = -1;
        private const int movesToSwipe = 3;
        /// <summary>
        /// Raised by the paint handler to a quarter of the canvas height when that is larger. A
        /// 200-pixel-tall canvas gives 50, and a release then needs more than 4 × 50 = 200 of
        /// vertical travel to count as a swipe.
        /// </summary>
        private float swipeThreshold = 10;
        private SwipeDirection swipeDirection = SwipeDirection.Down;

        /// <summary>
        /// Position of the press; the origin for the swipe tests and for the first-move direction
        /// test.
        /// </summary>
        private float touchYPos = 0;
        private float touchXPos = 0;

        /// <summary>
        /// Follows whatever MeterUpdateInfo was last stored by Update or Clear.
        /// </summary>
        public EightSeriesSignals Channel => MeterUpdateInfo.Channel;

        public BusesViewModel busesViewModel { get; set; }

        /// <summary>
        /// Each event starts with an empty handler, so it is never null and can be raised without a
        /// null check, as FaderMoved.Invoke and UpdateFaderReadout(this, ...) do.
        /// </summary>
        public event EventHandler<ushort> FaderMoved = (a, b) => { };
        public event EventHandler<string> UpdateFaderReadout = (a, b) => { };
        public event EventHandler RevertFaderReadout = (a, b) => { };
        public event EventHandler<bool> FaderTouched = (a, b) => { };
        public event EventHandler Tapped = (a, b) => { };
        public event EventHandler<SwipedEventArgs> SwipedUp = (a, b) => { };
        public event EventHandler<SwipedEventArgs> SwipedDown = (a, b) => { };

        private readonly bool _debugLog = false;

        /// <summary>
        /// Latest meter levels and limiter flags; replaced by Update and Clear and read on every
        /// paint.
        /// </summary>
        private MeterUpdateInfo MeterUpdateInfo { get; set; } = new MeterUpdateInfo(EightSeriesSignals._1, ChannelSettingsModel.SignalType.Reusable_asActual);
        #endregion Declarations

        #region Constructor
        public MeterMobile()
        {
            // Pre-increment gives each instance the next number starting at 1; _count is static
            // and shared by every MeterMobile.
            _id = ++_count;
            this.InitializeComponent();
            // Bindings inside MeterStack resolve against this control's own properties.
            MeterStack.BindingContext = this;
            // The paint and touch handlers are attached once here; all drawing and gesture
            // handling run through them.
            MeterView.PaintSurface += MeterView_PaintSurface;
            MeterView.Touch += MeterView_Touch;
        }
        #endregion Constructor

        #region Event Creators
        private bool isTouched
        {
            get => _isTouched;
            set
            {
                _isTouched = value;
            }
        }

        /// <summary>
        /// Clears isTouched so later moves of the same touch no longer move the fader. isADrag and
        /// the tracked touch id are left as they are, so the release still raises
        /// FaderTouched(false).
        /// </summary>
        public void StopTrackingFaderDrag()
        {
            isTouched = false;
        }

        /// <summary>
        /// Setting true raises FaderTouched(true) at once. Setting false waits 100 ms on a worker
        /// and then raises the event on the main thread with whatever _isADrag holds then, so a new
        /// drag starting within that time reports true. Every set raises the event, even when the
        /// value does not change.
        /// </summary>
        private bool isADrag
        {
            get => _isADrag;
            set
            {
                _isADrag = value;
                if (_isADrag)
                {
                    FaderTouched?.Invoke(this, _isADrag);
                }
                else
                {
                    Task.Run(async () => {
                        await Task.Delay(100);
                        Device.BeginInvokeOnMainThread(() => {
                            FaderTouched?.Invoke(this, _isADrag);
                        });
                    });
                }
            }
        }


        /// <summary>
        /// Handles press, move, release and other touch actions on the canvas. A press near the
        /// thumb arms a fader grab, and moves past dragSensitivity make it a drag. Each drag move
        /// converts the finger position into a snapped dB value, a 0–16383 send value and a new
        /// thumb position. Quick presses end as Tapped, or on Android as SwipedUp or SwipedDown.
        /// </summary>
        public void MeterView_Touch(object sender, SkiaSharp.Views.Forms.SKTouchEventArgs e)
        {
            bool isLinked;
            // Moves on a channel that IsLinked_unknown reports as linked are ignored entirely, so
            // a linked fader cannot be dragged; presses and releases still run, so taps still
            // fire.
            if (LinkedStateManager.Instance.IsLinked_unknown(Channel, out isLinked) && isLinked && e.ActionType == SKTouchAction.Moved)
            {
                return;
            }
            //Horizonal only for now...
            //e.location has the cordinates of the touch on the ObjectBeingTouched
            bool handled = true;
            // Sensitivity is one pixel per 226 of the canvas width, floored. A 400-unit view at
            // scale 2.5 is 1000 pixels wide and gives floor(4.42) = 4 pixels.
            dragSensitivity = (float)Math.Floor(MeterView.Width * scale / 226.0);
            float x = e.Location.X + dragSlop;
            x = Math.Min(x, info.Height);
            x = Math.Max(x, 0);

            int w = info.Width;
            // The hit zone widens the thumb by two thumb widths on each side. A thumb of width 55
            // at faderX 100 accepts presses with X between -10 and 265.
            float explodedWidth = faderWidth * 2;
            //update UI
            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    float faderTouchedLeft = faderX - explodedWidth;
                    float faderTouchedRight = faderX + faderWidth + explodedWidth;
                    // A grab is armed only while faders are enabled; a press outside the zone can
                    // still become a tap or swipe.
                    if (_fadersEnabled && faderTouchedRight > e.Location.X && faderTouchedLeft < e.Location.X)
                    {
                        currentIsADrag = true;
                        startVal = e.Location.X;
                        isTouched = true;
                        myId = e.Id;
                        dragSlop = faderX - e.Location.X;
                        justReleased = false;
                        MeterView.InvalidateSurface();
                        handled = true;
                    }
                    else
                        currentIsADrag = false;
                    //myId should be updated regardless of whether we are dragging the fader
                    myId = e.Id;
                    // Every press restarts the tap timer and resets the swipe state, whether or
                    // not it hit the fader.
                    tappedStartTime = DateTime.Now;
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        trackingSwipe = 0;
                    }
                    else
                    {
                        trackingSwipe = -1;
                    }

                    justPressed = true;
                    touchYPos = e.Location.Y;
                    touchXPos = e.Location.X;
                    handled = true;
                    break;
                case SKTouchAction.Moved:
                    // Moves from any other touch id are ignored, so a second finger cannot take
                    // over.
                    if (e.Id == myId)
                    {
                        // Without a fader the move is marked unhandled and nothing else runs, so
                        // no drag or swipe tracking happens.
                        if (!_hasFader)
                        {
                            e.Handled = false;
                            return;
                        }

                        // On the first move after a press, a mostly vertical motion releases the
                        // fader grab, so a vertical gesture starting on the thumb does not drag
                        // it. For a press at (100, 50) and a first move to (103, 60), vertical 10
                        // beats horizontal 3, so isTouched is cleared.
                        if (justPressed)
                        {
                            float deltaX = Math.Abs(touchXPos - e.Location.X);
                            if (Math.Abs(touchYPos - e.Location.Y) > deltaX)
                            {
                                isTouched = false;
                            }
                        }

                        if (isTouched)
                        {
                            handled = true;
                            float deltaStartVal = startVal - e.Location.X;
                            // The drag begins, and startVal moves, each time the finger has
                            // travelled more than dragSensitivity from startVal in either
                            // direction; smaller jitter is ignored.
                            if (deltaStartVal > dragSensitivity || deltaStartVal < -dragSensitivity)
                            {
                                if (currentIsADrag)
                                {
                                    isADrag = true;
                                    startVal = e.Location.X;
                                }
                            }
                        }
                        // State 0 waits for vertical travel beyond swipeThreshold from the press
                        // and then fixes the direction. Each later move adds one while the finger
                        // stays on that side of the press Y, and cancels tracking with -1
                        // otherwise.
                        if (trackingSwipe >= 0)
                        {
                            handled = true;
                            if (trackingSwipe == 0)
                            {
                                if (Math.Abs(e.Location.Y - touchYPos) > swipeThreshold)
                                {
                                    if (e.Location.Y > touchYPos)
                                    {
                                        trackingSwipe = 1;
                                        swipeDirection = SwipeDirection.Down;
                                    }
                                    else if (e.Location.Y < touchYPos)
                                    {
                                        trackingSwipe = 1;
                                        swipeDirection = SwipeDirection.Up;
                                    }
                                }
                            }
                            else if (swipeDirection == SwipeDirection.Down)
                            {
                                if (e.Location.Y > touchYPos)
                                {
                                    trackingSwipe++;
                                }
                                else
                                {
                                    trackingSwipe = -1;
                                }
                            }
                            else if (swipeDirection == SwipeDirection.Up)
                            {
                                if (e.Location.Y < touchYPos)
                                {
                                    trackingSwipe++;
                                }
                                else
                                {
                                    trackingSwipe = -1;
                                }
                            }
                        }
                    }
                    break;
                case SKTouchAction.Released:
                    // Only the tracked touch's release ends the gesture.
                    if (e.Id == myId)
                    {
                        isADrag = false;
                        currentIsADrag = false;
                        justReleased = true;
                        startVal = 0;
                        startValX = 0;
                        myId = -1;
                        lastDrag = DateTime.Now;
                        // Time since the press. Drag moves set tappedStartTime to the default
                        // value, so after a drag this is huge and neither Tapped nor a swipe
                        // fires.
                        TimeSpan tappedTimeElapsed = lastDrag - tappedStartTime;
                        float deltaYTouch = Math.Abs(e.Location.Y - touchYPos);

                        // A release that never held the fader clears lastDrag, so
                        // faderValueChanged accepts incoming values immediately.
                        if (!isTouched)
                        {
                            lastDrag = new DateTime();
                        }

                        isTouched = false;

                        // A gesture under 500 ms becomes a swipe if tracking saw at least one
                        // further move in the chosen direction and total vertical travel exceeds 4
                        // × swipeThreshold. Any other short gesture raises Tapped.
                        if (tappedTimeElapsed.TotalMilliseconds < tappedMaxTimeMs)
                        {
                            if ((trackingSwipe > 0) && (deltaYTouch > (4 * swipeThreshold)))
                            {
                                // Without a fader, the swipe is marked unhandled and neither swipe
                                // event fires.
                                if (!_hasFader)
                                {
                                    e.Handled = false;
                                    return;
                                }

                                if (swipeDirection == SwipeDirection.Down)
                                {
                                    SwipedDown?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Down));
                                }
                                else if (swipeDirection == SwipeDirection.Up)
                                {
                                    SwipedUp?.Invoke(this, new SwipedEventArgs(null, SwipeDirection.Up));
                                }
                            }
                            else
                            {
                                Tapped?.Invoke(this, new EventArgs());
                            }
                        }
                        tappedStartTime = new DateTime();
                        trackingSwipe = -1;
                    }
                    break;
                // Any other action drops the drag, grab and swipe state without raising tap or
                // swipe events; myId is kept.
                default:
                    isADrag = false;
                    currentIsADrag = false;
                    isTouched = false;
                    startVal = 0;
                    startValX = 0;
                    trackingSwipe = -1;
                    break;
            }

            // From here on only the tracked touch continues. After a release myId is -1, so a
            // release returns here without repainting or setting Handled.
            if (e.Id != myId)
            {
                return;
            }

            // Any event other than a press ends the first-move window used by the direction test.
            if (e.ActionType != SKTouchAction.Pressed)
            {
                justPressed = false;
            }

            // Converts the finger position into a fader value. Take a channel fader with
            // IsHalfStep on a canvas 1000 pixels wide with faderWidth 111, so total = 1000 - 55.5
            // = 944.5. X 472 gives 0.4997 × 56.5 - 40.5 = -12.27, which snaps to -12.5. The thumb
            // moves to 28 / 56.5 × 944.5 = 468.1 and the send value is (-12.5 + 40.5) / 56.5 ×
            // 16383 = 8119.
            if (isADrag && isTouched)
            {
                newXPos = e.Location.X + dragSlop;
                // The thumb's left edge is kept between 0 and half a thumb width short of the
                // canvas's right edge.
                if (newXPos < 0)
                {
                    newXPos = 0;
                }

                if (newXPos > (((float)MeterView.Width * scale) - (faderWidth / 2)))
                {
                    newXPos = (float)MeterView.Width * scale - (faderWidth / 2);
                }

                float total = ((float)MeterView.Width * scale) - (faderWidth / 2);

                float percentBased = newXPos / total;

                var UIMax = IsOutputFader ? FaderRangeOutput : FaderRangeChannelBus;

                // Channel and bus faders span 56.5 dB: with IsHalfStep the range is -40.5 to +16,
                // otherwise -41 to +15.5. Output faders span -51 to 0.
                faderValue = (percentBased * UIMax) - (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus);

                // Half-step rounding doubles, rounds and halves, snapping to 0.5 dB: -12.27
                // becomes -24.53, then -25, then -12.5. Math.Round's default sends exact midpoints
                // to the even neighbour, so -12.25 becomes -12.0.
                if (IsHalfStep)
                {
                    faderValue *= 2;
                    faderValue = (float)Math.Round(faderValue);
                    faderValue /= 2f;
                }
                else
                {
                    faderValue = (float)Math.Round(faderValue);
                }

                //recalculate NewX based on the adjusted faderValue
                percentBased = (faderValue + (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus)) / UIMax;
                // Mapping the snapped value back to a position makes the thumb move in discrete
                // steps that match the value it sends.
                newXPos = percentBased * total;

                // The send range runs from minus the low bound up to 16 for channels or 0 for
                // outputs, so the bottom of the travel sends 0. For an output fader at -10 dB the
                // value is (-10 + 51) / 51 × 16383 = 13170 after the cast truncates.
                float minSendValue = (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus) * -1;

                float maxSendValue = IsOutputFader ? 0 : 16;

                //transform the percentage position into the proper position in the range of the fader
                ushort calculatedFaderValue = (ushort)(((faderValue - minSendValue) / (maxSendValue - minSendValue) * 16383));

                FaderMoved.Invoke(this, calculatedFaderValue);

                // Stamping lastDrag makes faderValueChanged drop echoed values for 100 ms.
                // Clearing tappedStartTime and swipe tracking stops this gesture from ending as a
                // tap or swipe.
                lastDrag = DateTime.Now;
                tappedStartTime = new DateTime();
                trackingSwipe = -1;

                DoFaderReadoutUpdate();
            }

            // Repaints so the thumb is drawn at newXPos, and marks the event handled.
            MeterView.InvalidateSurface();
            e.Handled = handled;
        }

        #endregion Event Creators

        #region Orientation
        /// <summary>
        /// Rebuilds the stack's children on the first allocation and whenever the layout switches
        /// between horizontal (width &gt; height) and vertical. Scale and the vertical geometry are
        /// reset to -1 so the next paint recomputes them for the new size.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Negative sizes are skipped entirely, leaving scale and layout untouched.
            if (height < 0 || width < 0)
            {
                return;
            }

            scale = -1f;
            rightVertX = -1f;

            if (!IsVertical)
            {
                if (MeterStack.Orientation != StackOrientation.Horizontal || _doInitialSize)
                {
                    MeterStack.Orientation = StackOrientation.Horizontal;

                    // Clearing first detaches MeterView and the indicators, or the grid holding
                    // them, so they can be re-added in the new arrangement.
                    MeterStack.Children.Clear();

                    PreFadeLimiterIndicator.HeightRequest = MeterView.Height;
                    PostFadeLimiterIndicator.HeightRequest = MeterView.Height;

                    double limGridWidth = Math.Min(Math.Max(width / 20, 2), 20);

                    MeterStack.Children.Add(MeterView);
                    // Side-by-side mode puts each limiter indicator in a 20-unit-wide strip to the
                    // right of the meter.
                    if (!NeedsStackedLimiterIndicators)
                    {
                        PreFadeLimiterIndicator.WidthRequest = 20;
                        MeterStack.Children.Add(PreFadeLimiterIndicator);
                        PostFadeLimiterIndicator.WidthRequest = 20;
                        MeterStack.Children.Add(PostFadeLimiterIndicator);
                    }
                    else
                    {
                        // The indicators' top margin follows the label strip: 15 units when
                        // numbers are drawn above the meter, none when they are drawn below.
                        if(DrawNumbersAndLine)
                        {
                            PreFadeLimiterIndicator.Margin = new Thickness(0, 15, 0, 0);
                            PostFadeLimiterIndicator.Margin = new Thickness(0, 15, 0, 0);
                        } else if (DrawNumbersAndLineBottom)
                        {
                            PreFadeLimiterIndicator.Margin = new Thickness(0, 0, 0, 0);
                            PostFadeLimiterIndicator.Margin = new Thickness(0, 0, 0, 0);
                        }

                        // Stacked mode puts both indicators in one row of two 10-unit columns
                        // placed after the meter.
                        var limitGrid = new Grid()
                        {
                            ColumnSpacing = 1
                        };
                        var colForLIndicators = new ColumnDefinitionCollection();
                        var rowsForLimLabel = new RowDefinitionCollection();

                        var halfColumnForLimiterIndicators = new ColumnDefinition
                        {
                            Width = 10
                        };
                        
                        colForLIndicators.Add(halfColumnForLimiterIndicators);
                        colForLIndicators.Add(halfColumnForLimiterIndicators);
                        limitGrid.ColumnDefinitions = colForLIndicators;

                        var rowForLimLabel = new RowDefinition();
                        rowsForLimLabel.Add(rowForLimLabel);

                        limitGrid.RowDefinitions = rowsForLimLabel;

                        Grid.SetRow(PostFadeLimiterIndicator, 0);
                        Grid.SetRow(PreFadeLimiterIndicator, 0);
                        
                        Grid.SetColumn(PreFadeLimiterIndicator, 0);
                        Grid.SetColumn(PostFadeLimiterIndicator, 1);

                        limitGrid.Children.Add(PreFadeLimiterIndicator);
                        limitGrid.Children.Add(PostFadeLimiterIndicator);

                        limitGrid.Margin = 0;
                        

                        // LimLabel is added in small text across both columns only when numbers
                        // are drawn above the meter.
                        if (DrawNumbersAndLine)
                        {
                            LimLabel.FontSize = 8;
                            LimLabel.VerticalOptions = LayoutOptions.Start;
                            LimLabel.VerticalTextAlignment = TextAlignment.Center;
                            LimLabel.HorizontalOptions = LayoutOptions.Center;

                            Grid.SetRow(LimLabel, 0);
                            Grid.SetColumn(LimLabel, 0);
                            Grid.SetColumnSpan(LimLabel, 2);

                            limitGrid.Children.Add(LimLabel);
                        }

                        MeterStack.Children.Add(limitGrid);
                    }
                }
            }
            else
            {
                // Vertical layout puts IndGrid above the meter. IndCol gets the width less 35
                // units when the width exceeds 35, and setVertX adjusts it again on the next
                // paint.
                if (MeterStack.Orientation != StackOrientation.Vertical || _doInitialSize)
                {
                    MeterStack.Orientation = StackOrientation.Vertical;

                    MeterStack.Children.Clear();

                    int limWidth = 35;
                    if (width > limWidth)
                    {
                        // Adjust the width of the IndCol based on the in-bound width of the area we have to work with.
                        width = width - limWidth;
                    }
                    IndCol.Width = width;

                    MeterStack.Children.Add(IndGrid);
                    MeterStack.Children.Add(MeterView);
                }
            }

            // After the first call, children are rebuilt only when the orientation actually flips.
            _doInitialSize = false;
        }
        #endregion Orientation

        #region Scale Stuff

        /// <summary>
        /// The dB span mapped onto the meter's length: 50 horizontally (-50 to 0) and 51
        /// vertically. DBtoPos and MeterUpdateValueToPos both divide by it.
        /// </summary>
        private float _meterRange
        {
            get
            {
                if (IsVertical)
                    return FaderRangeOutput;
                return _maxOrangeRMS - _meterRMSMin;
            }
        }

        /// <summary>
        /// Displayed levels are clamped to the range -50 to +1 dB, so the background extends
        /// slightly past 0 dB.
        /// </summary>
        private const float _meterRMSMax = 1f;
        private const float _meterRMSMin = -50f;

        /// <summary>
        /// Band colours: green up to -20 dB, _yellow up to -12 dB and _orange up to 0 dB. The same
        /// colours mark the peak indicator and the limiter indicators.
        /// </summary>
        private static readonly SKColor _green = new SKColor(109, 195, 2);
        private static readonly SKColor _yellow = new SKColor(255, 171, 59);
        private static readonly SKColor _orange = new SKColor(196, 0, 4);

        private static readonly SKColor _bottomStart = _green;
        private static readonly SKColor _bottomEnd = _green;
        private static readonly SKColor _middleStart = _yellow;
        private static readonly SKColor _middleEnd = _yellow;
        private static readonly SKColor _topStart = _orange;
        private static readonly SKColor _topEnd = _orange;

        /// <summary>
        /// Pixel positions of the band ends, kept separately per orientation and recorded when the
        /// background bitmap is built; GetPeakIndicatorColor compares against them.
        /// </summary>
        private float MaxGreenPos
        {
            get
            {
                return IsVertical ? _maxGreenPosVert : _maxGreenPosHorz;
            }
            set
            {
                if (IsVertical)
                    _maxGreenPosVert = value;
                else
                    _maxGreenPosHorz = value;
            }
        }

        private float MaxYellowPos
        {
            get
            {
                return IsVertical ? _maxYellowPosVert : _maxYellowPosHorz;
            }
            set
            {
                if (IsVertical)
                    _maxYellowPosVert = value;
                else
                    _maxYellowPosHorz = value;
            }
        }

        private float MaxOrangePos
        {
            get
            {
                return IsVertical ? _maxOrangePosVert : _maxOrangePosHorz;
            }
            set
            {
                if (IsVertical)
                    _maxOrangePosVert = value;
                else
                    _maxOrangePosHorz = value;
            }
        }

        private float _maxGreenPosHorz = 0f;
        private float _maxYellowPosHorz = 0f;
        private float _maxOrangePosHorz = 0f;

        private float _maxGreenPosVert = 0f;
        private float _maxYellowPosVert = 0f;
        private float _maxOrangePosVert = 0f;
        /// <summary>
        /// Band boundaries in dB, also used among the big tick values.
        /// </summary>
        private const float _maxGreenRMS = -20f;
        private const float _maxYellowRMS = -12f;
        private const float _maxOrangeRMS = 0f;

        /// <summary>
        /// Bitmap caches kept per orientation and, for horizontal, per DrawNumbers setting. They
        /// are reached through BackgroundBitmap and TicksBitmap, so switching back reuses a cache
        /// whose size still matches.
        /// </summary>
        private SKBitmap _meterBackgroundHorz;
        private SKBitmap _meterBackgroundVert;
        private SKBitmap _meterbackgroundHorzHasNumbers;

        private SKBitmap _meterTicksHorz;
        private SKBitmap _meterTicksVert;
        private SKBitmap _meterTicksHorzHasNumbers;

        /// <summary>
        /// The vertical meter, ticks included, is at most 80 units wide and is centred within wider
        /// views.
        /// </summary>
        private const float VERTICAL_METER_MAX_WIDTH = 80f;

        /// <summary>
        /// Vertical geometry in pixels, set by setVertX; rightVertX at -1 marks it as stale after a
        /// size change.
        /// </summary>
        float rightVertX = -1f;
        float leftVertX = -1f;
        float vertXOffset = 0;
        float totalW;

        /// <summary>
        /// Thumb colours: white at half alpha, or at quarter alpha when the channel is linked.
        /// </summary>
        private SKColor gray = SKColors.White.WithAlpha(128);
        private SKColor darkGray = SKColors.White.WithAlpha(64);
        private SKBitmap FaderBackgroundBitmap;
        private SKBitmap FaderThumbBitmap;
        private float FaderHeight;

        /// <summary>
        /// Tick lengths in units, multiplied by scale when drawn.
        /// </summary>
        private const float BIG_TICK_LENGTH = 15f;
        private const float SMALL_TICK_LENGTH = 7f;

        /// <summary>
        /// Fader spans in dB: outputs cover 51 dB (-51 to 0), channels and buses 56.5 dB.
        /// </summary>
        private const float FaderRangeOutput = 51f;
        private const float FaderRangeChannelBus = 56.5f;

        int meterWidth;

        /// <summary>
        /// Pixel positions from the last paint: top is where 0 dB falls (meter byte 255), and
        /// meterHeight is the distance from the RMS position to it.
        /// </summary>
        private float top;
        private float meterHeight;

        protected override void OnParentSet()
        {
            base.OnParentSet();
        }

        /// <summary>
        /// Changing HasFader repaints. Without a fader the paint skips the thumb, and moves and
        /// swipes are left unhandled.
        /// </summary>
        public bool HasFader
        {
            get => _hasFader;
            set
            {
                if (_hasFader != value)
                {
                    _hasFader = value;
                    MeterView.InvalidateSurface();
                }
            }
        }

        /// <summary>
        /// Disabling faders hides the thumb on the next paint and stops presses from arming a grab;
        /// tap and swipe detection continue.
        /// </summary>
        public void SetFaderUsable(bool enabled)
        {
            _fadersEnabled = enabled;
            MeterView.InvalidateSurface();
        }

        /// <summary>
        /// Pixels per Forms unit, with -1 meaning stale. A canvas 1000 pixels wide in a 400-unit
        /// view gives 2.5.
        /// </summary>
        float scale = -1f;
        /// <summary>
        /// Square views count as vertical.
        /// </summary>
        bool IsVertical => Width <= Height;

        void SetScale(SKImageInfo info)
        {
            // The pixels-per-unit ratio between the Skia surface and Forms units is never allowed
            // below 1. It is computed on the first paint after each size change.
            scale = (float)(info.Width / Width);
            if (scale < 1f)
                scale = 1f;
        }

        void setScale(SKImageInfo info)
        {
            scale = (float)(info.Width / Width);
            if (scale < 1f)
                scale = 1f;
        }

        /// <summary>
        /// Centres a meter at most 80 × scale pixels wide. With a 300-pixel canvas and scale 2,
        /// totalW is 160, vertXOffset 70, rightVertX 160 - 30 + 70 = 200 and leftVertX 40 + 70 =
        /// 110. IndCol then spans the bar at (200 - 110) / 2 = 45 units, and IndGrid's side margins
        /// match the offset.
        /// </summary>
        void setVertX(SKImageInfo info)
        {
            totalW = Math.Min(info.Width, VERTICAL_METER_MAX_WIDTH * scale);
            vertXOffset = ((float)info.Width - totalW) / 2f;
            rightVertX = (totalW - BIG_TICK_LENGTH * scale) + vertXOffset;
            leftVertX = (20 * scale) + vertXOffset;

            if (rightVertX > leftVertX)
                IndCol.Width = vertXOffset < 0.01
                    ? (rightVertX - leftVertX)
                    : (rightVertX - leftVertX) / scale;

            LimCol.Width = 20;

            IndGrid.Margin = new Thickness(vertXOffset / scale, 0, vertXOffset / scale, 0);
        }

        /// <summary>
        /// Builds the bar rectangle between two positions along the meter's axis. Vertically the
        /// bar runs between leftVertX and rightVertX with start below end. Horizontally it spans
        /// the canvas height minus a top strip for labels: 16 × scale + 1 with numbers and line
        /// above, none with numbers below, and 10 × scale + 1 with plain DrawNumbers.
        /// </summary>
        SKRect MakeMeterRect(float start, float end, SKImageInfo info)
        {
            if (IsVertical)
            {
                return new SKRect(
                    leftVertX, end,
                    rightVertX, start);
            }
            else
            {
                if(DrawNumbersAndLine)
                {
                    return new SKRect(start, (16 * scale) + 1, end, info.Height);
                }

                if(DrawNumbersAndLineBottom)
                {
                    return new SKRect(start, 0, end, info.Height);
                }


                return new SKRect(start, DrawNumbers ? (10 * scale) + 1 : 0, end, info.Height);
            }
        }

        /// <summary>
        /// Gradient end points along the meter's axis: X horizontally, Y vertically.
        /// </summary>
        SKPoint MakeMeterPoint(float offset, SKImageInfo info)
        {
            if (!IsVertical)
                return new SKPoint(offset, 0);
            return new SKPoint(0, offset);
        }

        /// <summary>
        /// The getter picks the cache for the current orientation and DrawNumbers setting; the
        /// setter disposes the previous bitmap in the slot it writes.
        /// </summary>
        SKBitmap BackgroundBitmap
        {
            get
            {
                if (IsVertical)
                {
                    return _meterBackgroundVert;
                }
                if (DrawNumbers)
                {
                    return _meterbackgroundHorzHasNumbers;
                }
                return _meterBackgroundHorz;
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
                else if (_meterBackgroundHorz != value && !DrawNumbers)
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

        /// <summary>
        /// Uses the same slot selection as BackgroundBitmap; the setter disposes the old bitmap
        /// only when a different one is stored.
        /// </summary>
        SKBitmap TicksBitmap
        {
            get
            {
                if (IsVertical)
                {
                    return _meterTicksVert;
                }
                if (DrawNumbers)
                {
                    return _meterTicksHorzHasNumbers;
                }

                return _meterTicksHorz;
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
                else if (DrawNumbers)
                {
                    if (_meterTicksHorzHasNumbers != value)
                    {
                        _meterTicksHorzHasNumbers?.Dispose();
                        _meterTicksHorzHasNumbers = value;
                    }
                }
                else
                {
                    if (_meterTicksHorz != value)
                    {
                        _meterTicksHorz?.Dispose();
                        _meterTicksHorz = value;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a level to a pixel position along the meter after clamping it to -50..+1 dB.
        /// Horizontally 0 is the left edge: on a 500-pixel canvas -20 dB gives 500 × 30 / 50 = 300,
        /// and +1 dB gives 510, just past the edge. Vertically the axis is flipped so louder is
        /// higher: on a 510-pixel canvas -20 dB gives 510 - 510 × 30 / 51 = 210.
        /// </summary>
        float DBtoPos(float dB, SKImageInfo info)
        {
            // 1 dB = close as we'll get to the loudest possible
            dB = Math.Min(_meterRMSMax, dB);

            // anything at or less than -50 means silence
            dB = Math.Max(_meterRMSMin, dB);

            float offset = dB - _meterRMSMin;

            if (!IsVertical)
                return info.Width * offset / _meterRange;
            else
                return info.Height - (info.Height * offset / (_meterRange));
        }

        /// <summary>
        /// Meter bytes scale linearly over a range ending at 0 dB. 255 gives 0 dB. 0 gives -50
        /// horizontally, or -51 vertically, which DBtoPos clamps to -50. 128 horizontally gives 128
        /// / 255 × 50 - 50 = -24.9 dB.
        /// </summary>
        private int MeterUpdateValueToPos(byte value, SKImageInfo info)
        {
            float newVal = ((float)value / 255 * _meterRange) - _meterRange;
            var pos = DBtoPos(newVal, info);
            return (int)pos;
        }

        /// <summary>
        /// Peak mark thickness from the pixel ratio, which is held at 1 or more: 6 pixels per unit
        /// horizontally, 3 vertically. A ratio of 2.5 gives 15 or 7.5 pixels.
        /// </summary>
        private float GetPeakIndicatorSize(double s)
        {
            s = Math.Max(1, s);

            return (float)(IsVertical ? 3 * s : 6 * s);
        }

        /// <summary>
        /// Colours the peak by comparing its position with the band ends recorded when the
        /// background was built. Vertically a smaller Y means louder, so the comparisons flip.
        /// </summary>
        private SKColor GetPeakIndicatorColor(float pos)
        {
            if (IsVertical)
            {
                if (pos < MaxYellowPos)
                {
                    return _orange;
                }

                if (pos < MaxGreenPos)
                {
                    return _yellow;
                }
            }
            else
            {
                if (pos > MaxYellowPos)
                {
                    return _orange;
                }
                if (pos > MaxGreenPos)
                {
                    return _yellow;
                }
            }

            return _green;
        }

        /// <summary>
        /// Paints the three bands into a bitmap the size of the -50..+1 dB rect and records each
        /// band's end position in MaxGreenPos, MaxYellowPos and MaxOrangePos. When that rect is
        /// empty it returns without replacing the cache, and the paint handler then stops if
        /// BackgroundBitmap is null.
        /// </summary>
        void MakeMeterBackgroundBitmap(SKImageInfo info)
        {
            SKRect meter = MakeMeterBackgroundRect(info);
            if ((meter.Width <= 0) || (meter.Height <= 0))
            {
                return;
            }
            SKBitmap bitmap = new SKBitmap(new SKImageInfo((int)meter.Width, (int)meter.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));

            using (SKCanvas gc = new SKCanvas(bitmap))
            {
                float start = DBtoPos(_meterRMSMin, info);
                float end = DBtoPos(_maxGreenRMS, info);

                MaxGreenPos = end;

                SKRect rect = MakeMeterRect(start, end, info);

                // The -Inf value of the meter should be along the Left/Bottom
                SKColor[] colors = new[] { _bottomStart, _bottomEnd };
                using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                using (SKPaint paint = new SKPaint() { Shader = shader })
                {
                    // Each band rect is shifted to the bitmap's origin across the axis, since the
                    // bitmap has no label strip or side offset; positions along the axis are kept.
                    if (IsVertical)
                        rect.Offset(-rect.Left, 0);
                    else
                        rect.Offset(0, -rect.Top);
                    gc.DrawRect(rect, paint);
                }

                // Each band starts where the previous one ended: -50 to -20, -20 to -12, then -12
                // to 0 dB. No band covers the stretch from 0 to +1 dB.
                start = end;
                end = DBtoPos(_maxYellowRMS, info);

                MaxYellowPos = end;

                rect = MakeMeterRect(start, end, info);

                colors = new[] { _middleStart, _middleEnd };
                using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                using (SKPaint paint = new SKPaint() { Shader = shader })
                {
                    if (IsVertical)
                        rect.Offset(-rect.Left, 0);
                    else
                        rect.Offset(0, -rect.Top);
                    gc.DrawRect(rect, paint);
                }

                start = end;
                end = DBtoPos(_maxOrangeRMS, info);

                MaxOrangePos = end;
                rect = MakeMeterRect(start, end, info);

                colors = new[] { _topStart, _topEnd };
                using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                using (SKPaint paint = new SKPaint() { Shader = shader })
                {
                    if (IsVertical)
                        rect.Offset(-rect.Left, 0);
                    else
                        rect.Offset(0, -rect.Top);
                    gc.DrawRect(rect, paint);
                }
            }

            BackgroundBitmap = bitmap;
        }

        /// <summary>
        /// Disposes any old fader bitmaps, then sizes the thumb. faderWidth is 2 × info.Width / 18
        /// in integer arithmetic, so a 500-pixel canvas gives 55. FaderHeight comes from the meter
        /// rect, so the thumb spans the bar's height below any label strip.
        /// </summary>
        void MakeFaderBitmaps(SKImageInfo info)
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

            // Both bitmaps match the canvas size, which is what ValidateBitmapCache checks before
            // rebuilding them.
            SKBitmap answer = new SKBitmap(info);
            using (SKCanvas gc = new SKCanvas(answer))
            {
                gc.Clear(SKColors.Transparent);
            }
            FaderBackgroundBitmap = answer;

            faderWidth = (2*info.Width) / 18;
            SKRect faderSpaceLeft = MakeMeterRect(0, faderWidth, info);
            FaderHeight = faderSpaceLeft.Height;

            SKBitmap answer2 = new SKBitmap(info);
            using (SKCanvas gc = new SKCanvas(answer2))
            {
                gc.Clear(SKColors.Transparent);
                using (var stroke = new SKPaint())
                {
                    stroke.Color = SKColors.White.WithAlpha(128);
                    stroke.StrokeWidth = 1;
                    SKRect size = new SKRect(0, 0, faderWidth, FaderHeight);
                    gc.DrawRoundRect(new SKRoundRect(size, 7, 7), stroke);
                }
            }
            FaderThumbBitmap = answer2;
        }

        /// <summary>
        /// Draws tick marks and labels for -50, -30, -20, -12, -6 and 0 dB into a canvas-sized
        /// transparent bitmap. Its layout depends on orientation and on the numbers mode.
        /// </summary>
        void MakeMeterTicksBitmap(SKImageInfo info)
        {
            SKBitmap answer = new SKBitmap(info);
            using (SKCanvas gc = new SKCanvas(answer))
            {
                gc.Clear(SKColors.Transparent);
                var bigLength = BIG_TICK_LENGTH * scale;
                var mediumLength = SMALL_TICK_LENGTH * scale;
                var lineWidth = (float)(1 * scale);
                var textSize = (float)(10 * scale);
                using (SKPaint paint = new SKPaint() { Color = SKColors.LightGray, StrokeWidth = lineWidth, TextSize = textSize })
                {
                    float[] bigs = new[] { _meterRMSMin, -30f, _maxGreenRMS, _maxYellowRMS, -6f, _maxOrangeRMS };
                    float[] mediums = new float[0];
                    float[] smalls = new float[0];

                    float rightVert = this.rightVertX;

                    foreach (float dB in bigs)
                    {
                        float pos = DBtoPos(dB, info);

                        // Vertical ticks point right from the bar's right edge and are 15 units
                        // long.
                        if (IsVertical)
                        {
                            SKPoint start1 = new SKPoint(rightVert, pos);
                            SKPoint end1 = new SKPoint(rightVert + bigLength, pos);
                            gc.DrawLine(start1, end1, paint);
                        }
                        else if (DrawNumbersAndLine)
                        {
                            // Numbers above: a short tick at the top edge, another just below the
                            // label at 11 to 12 × scale, and the value as text with its baseline
                            // at 9 × scale.
                            var start = new SKPoint(pos, 0);
                            var end = new SKPoint(pos, 2);
                            gc.DrawLine(start, end, paint);

                            start = new SKPoint(pos, 11 * scale);
                            end = new SKPoint(pos, 12 * scale);
                            gc.DrawLine(start, end, paint);

                            float textY = 9 * scale;
                            float textX = DBtoPos(dB, info);

                            // Labels are shifted left to sit over their tick: 6 × scale for -6 and
                            // 0, and 9 × scale for -30, -20 and -12. -50 stays at its position on
                            // the left edge.
                            if((int)dB > -10)
                            {
                                textX = DBtoPos(dB, info) - (6 * scale);
                            } else if ((int)dB > -50)
                            {
                                textX = DBtoPos(dB, info) - (9 * scale);
                            }

                            gc.DrawText(dB.ToString(), textX, textY, paint);
                        }
                        else if (DrawNumbersAndLineBottom)
                        {
                            // Numbers below: labels only, with the baseline 4 × scale above the
                            // bottom edge and the same left shifts.
                            float textY = info.Height - (13 * scale) + (9 * scale);
                            float textX = DBtoPos(dB, info);

                            if ((int)dB > -10)
                            {
                                textX = DBtoPos(dB, info) - (6 * scale);
                            }
                            else if ((int)dB > -50)
                            {
                                textX = DBtoPos(dB, info) - (9 * scale);
                            }

                            gc.DrawText(dB.ToString(), textX, textY, paint);
                        }
                        else
                        {
                            // Plain mode draws 10-pixel ticks down from the top, not scaled.
                            var start = new SKPoint(pos, 0);
                            var end = new SKPoint(pos, 10);
                            gc.DrawLine(start, end, paint);
                        }
                    }

                    // Medium values use the shorter tick in vertical layout; horizontally they get
                    // the same tick pair and label as the numbers-above mode.
                    foreach (float dB in mediums)
                    {
                        float pos = DBtoPos(dB, info);

                        if (IsVertical)
                        {
                            SKPoint start2 = new SKPoint(rightVert, pos);
                            SKPoint end2 = new SKPoint(rightVert + mediumLength, pos);
                            gc.DrawLine(start2, end2, paint);
                        }
                        else
                        {
                            var start = new SKPoint(pos, 0);
                            var end = new SKPoint(pos, 2);
                            gc.DrawLine(start, end, paint);

                            start = new SKPoint(pos, 11 * scale);
                            end = new SKPoint(pos, 12 * scale);
                            gc.DrawLine(start, end, paint);

                            float textY = 9 * scale;
                            float textX = DBtoPos(dB, info);

                            if ((int)dB > -10)
                            {
                                textX = DBtoPos(dB, info) - (6 * scale);
                            }
                            else if ((int)dB > -50)
                            {
                                textX = DBtoPos(dB, info) - (9 * scale);
                            }

                            gc.DrawText(dB.ToString(), textX, textY, paint);
                        }
                    }

                    // Small values are text-only labels placed 20 × scale left of leftVertX in
                    // vertical layout. Values at 0 or above -10 move right and down by a few
                    // scaled pixels, and other values after the first move down 4 × scale.
                    foreach (float dB in smalls)
                    {
                        if (IsVertical)
                        {
                            var pos = DBtoPos(dB, info);
                            var textX = leftVertX - (20 * scale);
                            if ((int)dB == 0)
                            {
                                pos += (4 * scale);
                                textX += (9 * scale);
                            }
                            else if (dB > -10)
                            {
                                textX += (5 * scale);
                                pos += (4 * scale);
                            }
                            else if ((int)dB != (int)smalls[0])
                            {
                                pos += (4 * scale);
                            }
                                
                            gc.DrawText(dB.ToString(), textX, pos, paint);
                        }
                    }

                }
            }

            TicksBitmap = answer;
        }

        /// <summary>
        /// The full meter rect from -50 to +1 dB, which sizes and places the background bitmap.
        /// </summary>
        SKRect MakeMeterBackgroundRect(SKImageInfo info)
        {
            float start = DBtoPos(_meterRMSMin, info);
            float end = DBtoPos(_meterRMSMax, info);

            return MakeMeterRect(start, end, info);
        }

        /// <summary>
        /// Rebuilds each cached bitmap whose size no longer matches: the background against the
        /// meter rect, and the ticks and both fader bitmaps against the canvas. Returns true only
        /// when nothing was rebuilt.
        /// </summary>
        bool ValidateBitmapCache(SKImageInfo info)
        {
            bool sentBack = true;

            // We want to cache the backgrounds because they're pretty expensive to recreate
            SKRect meter = MakeMeterBackgroundRect(info);
            if
            (
                BackgroundBitmap == null
                ||
                (
                    (BackgroundBitmap.Width != (int)meter.Width)
                    ||
                    (BackgroundBitmap.Height != (int)meter.Height)
                )
            )
            {
                MakeMeterBackgroundBitmap(info);

                sentBack = false;
            }

            if
            (
                TicksBitmap == null
                ||
                (
                    (TicksBitmap.Width != (int)info.Width)
                    ||
                    (TicksBitmap.Height != (int)info.Height)
                )
            )
            {
                MakeMeterTicksBitmap(info);

                sentBack = false;
            }

            if
            (
                FaderBackgroundBitmap == null
                ||
                FaderBackgroundBitmap.Width != (int)info.Width
                ||
                FaderBackgroundBitmap.Height != (int)info.Height
                ||
                FaderThumbBitmap == null
                ||
                FaderThumbBitmap.Width != (int)info.Width
                ||
                FaderThumbBitmap.Height != (int)info.Height
            )
            {
                MakeFaderBitmaps(info);

                sentBack = false;
            }

            return sentBack;
        }
        #endregion Draw Stuff

        #region Fader Stuff

        /// <summary>
        /// Lower bound of the channel/bus fader, given as a positive number: 40.5 with IsHalfStep,
        /// otherwise 41. The range therefore ends at +16 or +15.5.
        /// </summary>
        private float FaderRangeLowChannelBus
        {
            get
            {
                if(IsHalfStep)
                {
                    return FaderRangeChannelBus - 16f;
                }

                return FaderRangeChannelBus - 16f + 0.5f;
            }
        }

        /// <summary>
        /// Output faders bottom out at -51 dB, their full span.
        /// </summary>
        private float FaderRangeLowOutput
        {
            get
            {
                return FaderRangeOutput;
            }
        }

        /// <summary>
        /// Applies a 0–16383 fader value to the thumb, mirroring the drag conversion: for a channel
        /// with IsHalfStep, 8119 gives 8119 / 16383 × 56.5 - 40.5 = -12.5. Non-local values within
        /// 100 ms of the last local movement are dropped so they do not fight a drag, and local
        /// ones stamp lastDrag. The thumb, readout and repaint change only when the computed
        /// position differs.
        /// </summary>
        public void faderValueChanged(float value, bool localUpdate)
        {
            var UIMax = IsOutputFader ? FaderRangeOutput : FaderRangeChannelBus;

            float value2 = ((float)(value) / 16383 * UIMax) - (IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus);

            if (IsHalfStep)
            {
                value2 *= 2;
                value2 = (float)Math.Round(value2);
                value2 /= 2f;
            }
            else
            {
                value2 = (float)Math.Round(value2);
            }

            if (!localUpdate)
            {
                if (((DateTime.Now - lastDrag).TotalMilliseconds) < 100)
                {
                    return;
                }
            }
            else
            {
                lastDrag = DateTime.Now;
            }

            justReleased = false;

            faderValue = value2;

            var totalX = (((float)MeterView.Width * scale) - (faderWidth / 2f));

            float percentBasedOnLocation = ((faderValue + (IsOutputFader ? FaderRangeOutput : FaderRangeLowChannelBus)) / UIMax);
            var newX = percentBasedOnLocation * totalX;

            if (newX != newXPos)
            {
                newXPos = newX;
                wasFaderValueChanged = true;
                DoFaderReadoutUpdate();


                MeterView.InvalidateSurface();
            }
        }

        /// <summary>
        /// Current fader level in dB, snapped to 0.5 or 1 dB. Drags and faderValueChanged write it,
        /// and DoFaderReadoutUpdate shows it.
        /// </summary>
        public float faderValue = 0;

        /// <summary>
        /// Tells the next paint to clamp newXPos before drawing; the paint clears it.
        /// </summary>
        public bool wasFaderValueChanged = false;

        /// <summary>
        /// Formats the readout. Values at or above the low bound plus 0.1 show as a five-wide,
        /// one-decimal number such as " -3.5 dB". The very bottom (-40.5 on a half-step channel,
        /// -51 on an output) shows -Inf. The readout is then marked for reverting 2 seconds later.
        /// </summary>
        private void DoFaderReadoutUpdate()
        {
            string textToSet = "-Inf";

            float minValueShown = ((IsOutputFader ? FaderRangeLowOutput : FaderRangeLowChannelBus) - 0.1f) * -1f;

            if (faderValue >= minValueShown)
                textToSet = $"{faderValue,5:F1} dB";

            UpdateFaderReadout(this, textToSet);

            needsReverting = true;

            lastFaderReadoutUpdate = DateTime.Now;
        }

        #endregion Fader Stuff

        /// <summary>
        /// Thumb width in pixels, set by MakeFaderBitmaps, and the left edge the thumb was last
        /// drawn at, which the touch handler uses for hit testing.
        /// </summary>
        private float faderWidth = 0f;
        private float faderX = 0f;

        public bool DrawSmallName { get; set; }

        /// <summary>
        /// Canvas and image info from the latest paint; the touch handler reads info for clamping.
        /// </summary>
        private SKCanvas canvas;
        private SKImageInfo info;

        /// <summary>
        /// Draws one frame. Scale and vertical geometry are recomputed when marked stale and the
        /// caches are validated. Then the background is drawn, the unlit part from the RMS level up
        /// to 0 dB is covered in black, and the peak mark, ticks, name and thumb follow in that
        /// order, so later ones draw on top.
        /// </summary>
        void MeterView_PaintSurface(object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs e)
        {
            info = e.Info;
            meterWidth = info.Width;
            if (scale < 0)
                SetScale(info);

            if (rightVertX < 0)
                setVertX(info);

            // swipeThreshold only grows: each paint raises it to a quarter of the canvas height
            // when that is larger.
            if (swipeThreshold < (int)info.Height / 4)
            {
                swipeThreshold = (int)info.Height / 4;
            }

            SKSurface surface = e.Surface;

            canvas = surface.Canvas;

            bool bitmapCacheIsValid = ValidateBitmapCache(info);

            // Nothing is drawn while the background could not be built, as with an empty meter
            // rect.
            if (BackgroundBitmap == null)
            {
                return;
            }

            SKRect meter = MakeMeterBackgroundRect(info);

            canvas.DrawBitmap(BackgroundBitmap, meter);

            // The black rect runs from the RMS position to the 0 dB position, so only the bands
            // below the current level stay visible. Byte 128 horizontally covers everything right
            // of -24.9 dB.
            float meterBackgroundStart = MeterUpdateValueToPos(MeterUpdateInfo.RMS, info);

            top = MeterUpdateValueToPos(255, info);
            meterHeight = top - meterBackgroundStart;

            SKRect space = MakeMeterRect(meterBackgroundStart, top, info);

            using (SKPaint fill = new SKPaint() { Color = SKColors.Black })
            {
                canvas.DrawRect(space, fill);
            }


            // The peak mark reuses meterBackgroundStart. Horizontally it spans len pixels ending
            // at the peak position. Vertically the position is first moved by len, and that moved
            // position also picks the colour.
            meterBackgroundStart = MeterUpdateValueToPos(MeterUpdateInfo.Peak, info);

            float len = GetPeakIndicatorSize(info.Width / Width);

            if (IsVertical)
                meterBackgroundStart += len;

            space = MakeMeterRect(meterBackgroundStart - len, meterBackgroundStart, info);

            using (SKPaint line = new SKPaint() { Color = GetPeakIndicatorColor(meterBackgroundStart) })
            {
                canvas.DrawRect(space, line);
            }

            // Ticks are drawn on every frame on Android; elsewhere only on a frame where a cache
            // was just rebuilt.
            if (DrawNumbers)
            {
                if ((Device.RuntimePlatform == Device.Android)
                    || !bitmapCacheIsValid)
                {
                    canvas.DrawBitmap(TicksBitmap, new SKPoint());
                }
            }

            // The name is skipped when numbers go at the bottom. Its baseline sits 20 pixels below
            // the middle, or 25 with numbers above; on a 100-pixel canvas that is 100 - (50 - 20)
            // = 70.
            if(!DrawNumbersAndLineBottom)
            {
                var meterTextSize = (float)(1 * scale);
                float meterTextSizeFont;
                if (DrawSmallName)
                {
                    // Font size is the platform's named label size multiplied by scale.
                    meterTextSizeFont = (float)Device.GetNamedSize(NamedSize.Small, typeof(Label)) * scale;
                }
                else
                {
                    meterTextSizeFont = (float)Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * scale;
                }

                float nameHeight = info.Height - ((info.Height / 2) - 20);

                if (DrawNumbersAndLine)
                {
                    nameHeight = info.Height - ((info.Height / 2) - 25);
                }

                using (SKPaint meterText = new SKPaint() { Color = SKColors.White, StrokeWidth = meterTextSize, TextSize = meterTextSizeFont })
                {
                    canvas.DrawText(TrackName ?? "", 5, nameHeight, meterText);
                }
            }

            // The thumb is drawn only when a fader is present and enabled.
            if (_hasFader == false)
            {
                return;
            }

            if (_fadersEnabled == false)
            {
                return;
            }


            bool isLinked;
            // A linked channel gets the dimmer thumb, matching the touch handler, which ignores
            // its moves.
            SKColor colorForFader = (LinkedStateManager.Instance.IsLinked_unknown(Channel, out isLinked) && isLinked) ? darkGray : gray;

            // Only Top of this rect is used; horizontally it is the top of the bar, below any
            // label strip.
            SKRect faderSpaceLeft = MakeMeterRect(meterBackgroundStart, top, info);

            // Both branches copy newXPos to faderX and draw the thumb. A pending value change
            // first clamps the position to the range 0 to width - faderWidth / 2.
            if (wasFaderValueChanged)
            {
                if (newXPos < 0)
                {
                    newXPos = 0;
                }
                else if (newXPos > ((float)MeterView.Width * scale - (faderWidth / 2)))
                {
                    newXPos = (float)MeterView.Width * scale - (faderWidth / 2);
                }

                if (wasFaderValueChanged)
                {
                    wasFaderValueChanged = false;
                }

                faderX = newXPos;

                // SKPaint keeps Skia's default fill style, so StrokeWidth has no effect and the
                // thumb is a filled, translucent rounded rectangle with 7-pixel corners.
                using (SKPaint stroke = new SKPaint() { Color = colorForFader, StrokeWidth = 1 })
                {
                    SKRect size = new SKRect(faderX, faderSpaceLeft.Top, faderX + faderWidth, faderSpaceLeft.Top + FaderHeight);
                    canvas.DrawRoundRect(new SKRoundRect(size, 7, 7), stroke);
                }
            }
            else
            {
                faderX = newXPos;

                using (SKPaint stroke = new SKPaint() { Color = colorForFader, StrokeWidth = 1 })
                {
                    SKRect size = new SKRect(faderX, faderSpaceLeft.Top, faderX + faderWidth, faderSpaceLeft.Top + FaderHeight);
                    canvas.DrawRoundRect(new SKRoundRect(size, 7, 7), stroke);
                }
            }
        }

        #region Bindables
        /// <summary>
        /// IsOutputFader selects the 51 dB output range instead of the 56.5 dB channel/bus range in
        /// every conversion.
        /// </summary>
        public static readonly BindableProperty IsOutputFaderProperty = BindableProperty.Create(
            propertyName: "IsOutputFader",
            returnType: typeof(bool),
            declaringType: typeof(Meter),
            defaultValue: false);
        /// <summary>
        /// IsHalfStep defaults to true: values snap to 0.5 dB and the channel/bus range ends at +16
        /// instead of +15.5.
        /// </summary>
        public static readonly BindableProperty IsHalfStepProperty = BindableProperty.Create(
            propertyName: "IsHalfStep",
            returnType: typeof(bool),
            declaringType: typeof(Meter),
            defaultValue: true);
        /// <summary>
        /// Chooses, in horizontal layout, between side-by-side 20-unit indicators and a grid of two
        /// 10-unit columns. Only OnSizeAllocated reads it, so a later change takes effect at the
        /// next orientation flip.
        /// </summary>
        public static readonly BindableProperty NeedsStackedLimiterIndicatorsProperty = BindableProperty.Create(
            propertyName: "NeedsStackedLimiterIndicators",
            returnType: typeof(bool),
            declaringType: typeof(MeterMobile),
            defaultValue: false);
        public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty = BindableProperty.Create(
            propertyName: "HasPreFadeLimiterIndicator",
            returnType: typeof(bool),
            declaringType: typeof(MeterMobile),
            defaultValue: false);
        public static readonly BindableProperty HasPostFadeLimiterIndicatorProperty = BindableProperty.Create(
            propertyName: "HasPostFadeLimiterIndicator",
            returnType: typeof(bool),
            declaringType: typeof(MeterMobile),
            defaultValue: true);
        /// <summary>
        /// DrawNumbersAndLine and DrawNumbersAndLineBottom pick where tick labels go. When both are
        /// true, the above-the-meter layout wins in MakeMeterRect and in the tick drawing.
        /// </summary>
        public static readonly BindableProperty DrawNumbersAndLineProperty = BindableProperty.Create(
            propertyName: "DrawNumbersAndLine",
            returnType: typeof(bool),
            declaringType: typeof(MeterMobile),
            defaultValue: false);
        public static readonly BindableProperty DrawNumbersAndLineBottomProperty = BindableProperty.Create(
            propertyName: "DrawNumbersAndLineBottom",
            returnType: typeof(bool),
            declaringType: typeof(MeterMobile),
            defaultValue: false);
        /// <summary>
        /// Drawn on the meter unless numbers go at the bottom; a null name draws as empty text.
        /// </summary>
        public static readonly BindableProperty TrackNameProperty = BindableProperty.Create(
            propertyName: "TrackName",
            returnType: typeof(string),
            declaringType: typeof(MeterMobile),
            defaultValue: "Track Name");

        public bool IsOutputFader
        {
            get => (bool)GetValue(IsOutputFaderProperty);
            set => SetValue(IsOutputFaderProperty, value);
        }

        public bool IsHalfStep
        {
            get => (bool)GetValue(IsHalfStepProperty);
            set => SetValue(IsHalfStepProperty, value);
        }

        /// <summary>
        /// This reads and writes NeedsStackedLimiterIndicatorsProperty, its own bindable
        /// property.
        /// </summary>
        public bool NeedsStackedLimiterIndicators
        {
            get => (bool)GetValue(NeedsStackedLimiterIndicatorsProperty);
            set => SetValue(NeedsStackedLimiterIndicatorsProperty, value);
        }

        public bool HasPreFadeLimiterIndicator
        {
            get => (bool)GetValue(HasPreFadeLimiterIndicatorProperty);
            set => SetValue(HasPreFadeLimiterIndicatorProperty, value);
        }

        public bool HasPostFadeLimiterIndicator
        {
            get => (bool)GetValue(HasPostFadeLimiterIndicatorProperty);
            set => SetValue(HasPostFadeLimiterIndicatorProperty, value);
        }

        public bool DrawNumbersAndLine
        {
            get => (bool)GetValue(DrawNumbersAndLineProperty);
            set => SetValue(DrawNumbersAndLineProperty, value);
        }

        public bool DrawNumbersAndLineBottom
        {
            get => (bool)GetValue(DrawNumbersAndLineBottomProperty);
            set => SetValue(DrawNumbersAndLineBottomProperty, value);
        }

        public string TrackName
        {
            get => (string)GetValue(TrackNameProperty);
            set => SetValue(TrackNameProperty, value);
        }
        #endregion Bindables

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Resets the levels by building a new MeterUpdateInfo for the same channel and signal type
        /// and passing it through Update, which also refreshes the limiter colours.
        /// </summary>
        public void Clear()
        {
            MeterUpdateInfo = new MeterUpdateInfo(MeterUpdateInfo.Channel, MeterUpdateInfo.SignalType);
            Update(MeterUpdateInfo);
        }

        /// <summary>
        /// Stores the new levels and repaints. If the readout changed more than 2000 ms ago and has
        /// not been reverted, RevertFaderReadout fires once. The revert therefore happens on the
        /// next meter update after the delay, not on a timer.
        /// </summary>
        public void Update(MeterUpdateInfo info)
        {
            MeterUpdateInfo = info;

            if ((lastFaderReadoutUpdate.AddMilliseconds(2000).CompareTo(DateTime.Now) < 0) && needsReverting)
            {
                needsReverting = false;

                RevertFaderReadout(this, null);
            }

            MeterView.InvalidateSurface();

            // Clipping turns both limiter indicators _orange. Otherwise post-fade limiting shows
            // _yellow and pre-fade limiting shows a separate fixed colour, and each indicator
            // returns to black when its flag is clear.
            if (MeterUpdateInfo.Clipped)
            {
                PostFadeLimiterIndicator.Color = _orange.ToFormsColor();
                PreFadeLimiterIndicator.Color = _orange.ToFormsColor();
            }
            else
            {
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
        }
    }
}
