/*
 * Draws one channel's level meter with a fader overlaid on a SkiaSharp canvas, and turns touches
 * on it into fader moves, taps and vertical swipes. Update stores the latest MeterUpdateInfo and
 * asks for a repaint. MeterView_PaintSurface then checks the cached background, tick and fader
 * bitmaps against the canvas size and rebuilds any that differ. It blacks out the unlit part of
 * the bar and draws the peak marker, the track name and the fader thumb. MeterView_Touch and
 * faderValueChanged both write faderValue and newXPos, which the next paint reads, and both report
 * through events. The layout is vertical whenever the width is not greater than the height, and
 * scale and the vertical x bounds are recomputed on the first paint after each size change.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using SuperWingman.Meters;
using SuperWingman.Models;
using SuperWingman.ViewModels;
using SuperWingman.Utilities;
using System.Threading.Tasks;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Meter16Mobile : ContentView
    {
        /// <summary>
        /// Band colours for the bar: green up to -20 dB, yellow up to -12 dB and orange up to 0 dB.
        /// _orange is also the colour both limiter indicators take on a clipped update.
        /// </summary>
        private static readonly SKColor _green = new SKColor(109, 195, 2);
        private static readonly SKColor _yellow = new SKColor(255, 171, 59);
        private static readonly SKColor _orange = new SKColor(196, 0, 4);

        /// <summary>
        /// Each band is painted as a two-stop gradient. Because each start colour equals its end
        /// colour, every band comes out as a solid fill.
        /// </summary>
        private static readonly SKColor _bottomStart = _green;
        private static readonly SKColor _bottomEnd = _green;
        private static readonly SKColor _middleStart = _yellow;
        private static readonly SKColor _middleEnd = _yellow;
        private static readonly SKColor _topStart = _orange;
        private static readonly SKColor _topEnd = _orange;

        /// <summary>
        /// Every event starts with an empty handler, so the control can raise it without a null
        /// check even when nothing has subscribed.
        /// </summary>
        public event EventHandler<ushort> FaderMoved = delegate { };
        public event EventHandler<string> UpdateFaderReadout = delegate { };
        public event EventHandler RevertFaderReadout = delegate { };

        public event EventHandler<bool> FaderTouched = delegate { };
        public event EventHandler Tapped = delegate { };
        public event EventHandler<SwipedEventArgs> SwipedUp = delegate { };
        public event EventHandler<SwipedEventArgs> SwipedDown = delegate { };


        /// <summary>
        /// Touch and drag state shared by MeterView_Touch, faderValueChanged and the paint handler.
        /// </summary>
        private bool _debugLog = true;
        private bool showDebugLines = false;
        /// <summary>
        /// Id of the touch that last pressed, or -1 while no press is being followed. Moves and
        /// releases carrying any other id are ignored.
        /// </summary>
        private long myId = -1;

        /// <summary>
        /// _isTouched marks a press that began inside the fader's hit zone. It is cleared again if
        /// the first move is mostly vertical.
        /// </summary>
        private bool _isTouched = false;
        /// <summary>
        /// _isADrag turns true only once the finger has travelled past dragSensitivity, and its
        /// setter raises FaderTouched.
        /// </summary>
        private bool _isADrag = false;
        /// <summary>
        /// currentIsADrag records whether the current press landed in the fader hit zone while
        /// faders were enabled. Without it, a move can't start a drag.
        /// </summary>
        private bool currentIsADrag = false;


        /// <summary>
        /// justPressed stays true from a Pressed event until the next event with the same id. This
        /// lets the first move decide between a fader drag and a swipe.
        /// </summary>
        private bool justPressed = false;
        private bool justReleased = false;
        /// <summary>
        /// startVal is the x position from which drag travel is measured. It moves forward each
        /// time the travel passes dragSensitivity.
        /// </summary>
        private float startVal = 0f;
        private float startValX = 0f;
        private float newXPos = 0;
        /// <summary>
        /// dragSensitivity is the pixel travel a move must exceed before it counts as a drag.
        /// dragSlop is the offset from the finger to the thumb's left edge, and it is kept for the
        /// whole drag.
        /// </summary>
        private float dragSensitivity = 0;
        private float dragSlop = 0;

        /// <summary>
        /// Time of the last local fader movement. faderValueChanged drops non-local values that
        /// arrive within 100 ms of it. The default DateTime (year 1) means there has been no recent
        /// drag.
        /// </summary>
        private DateTime lastDrag = new DateTime();

        /// <summary>
        /// Readout bookkeeping: once a readout has been pushed, Update raises RevertFaderReadout on
        /// its first call more than 2000 ms later.
        /// </summary>
        private DateTime lastFaderReadoutUpdate = new DateTime();

        private bool needsReverting = false;

        /// <summary>
        /// Press time for tap and swipe timing. It is left at the default DateTime on non-Android
        /// platforms and after a drag, so no tap or swipe can be reported then.
        /// </summary>
        private DateTime tappedStartTime = DateTime.Now;
        private const uint tappedMaxTimeMs = 500; //max half second for a tap
        /// <summary>
        /// -1 means no swipe is being tracked. 0 means the press is waiting for vertical travel
        /// past swipeThreshold. 1 or more counts the moves that stayed on the chosen side of the
        /// press point.
        /// </summary>
        private int trackingSwipe = -1;
        private const int movesToSwipe = 3;
        /// <summary>
        /// Vertical travel in canvas pixels that commits a swipe direction. The paint handler
        /// raises it to at least a quarter of the canvas height and never lowers it.
        /// </summary>
        private float swipeThreshold = 10f;
        private float touchYPos = 0;
        private float touchXPos = 0;
        private SwipeDirection swipeDirection = SwipeDirection.Down;


        public bool DrawNumbers { get; set; } = true;

        public EightSeriesSignals Channel { get { return MeterUpdateInfo.Channel; } }
        public BusesViewModel busesViewModel { get; set; }

        /// <summary>
        /// The dB span of the scale. Levels are clamped to -50..+1 dB before being turned into
        /// positions.
        /// </summary>
        const float _meterRMSMax = 1f;
        const float _meterRMSMin = -50f;

        /// <summary>
        /// Upper limits of the green, yellow and orange bands. These also place the colour
        /// boundaries used for the peak marker.
        /// </summary>
        const float _maxGreenRMS = -20f;
        const float _maxYellowRMS = -12f;
        const float _maxOrangeRMS = 0f;


        /// <summary>
        /// Cached bitmaps, one set per layout: vertical, horizontal, and horizontal with numbers.
        /// The BackgroundBitmap and TicksBitmap properties pick the set that matches the current
        /// layout.
        /// </summary>
        SKBitmap _meterBackgroundHorz;
        SKBitmap _meterBackgroundVert;
        SKBitmap _meterbackgroundHorzHasNumbers;

        SKBitmap _meterTicksHorz;
        SKBitmap _meterTicksVert;
        SKBitmap _meterTicksHorzHasNumbers;

        /// <summary>
        /// Canvas positions of the band boundaries, stored separately per layout by
        /// MakeMeterBackgroundBitmap. GetPeakIndicatorColor reads them.
        /// </summary>
        private float _maxGreenPosHorz = 0;
        private float _maxYellowPosHorz = 0;
        private float _maxOrangePosHorz = 0;

        private float _maxGreenPosVert = 0;
        private float _maxYellowPosVert = 0;
        private float _maxOrangePosVert = 0;

        /// <summary>
        /// True until the first OnSizeAllocated with a non-negative size has built the child
        /// layout.
        /// </summary>
        private bool _doInitialSize = true;

        /// <summary>
        /// Largest width of the vertical meter in device-independent units. setVertX multiplies it
        /// by scale.
        /// </summary>
        private const float VERTICAL_METER_MAX_WIDTH = 80f;

        SKBitmap FaderBackgroundBitmap;
        SKBitmap FaderThumbBitmap;
        private float FaderHeight;
        private const float BIG_TICK_LENGTH = 15f;
        private const float SMALL_TICK_LENGTH = 7f;
        private float vertXOffset = 0f;

        private float totalW = 0f;

        /// <summary>
        /// -1 marks scale and the vertical x bounds as not yet computed. OnSizeAllocated resets
        /// scale and rightVertX this way, and the next paint fills them in.
        /// </summary>
        private float scale = -1f;
        private float rightVertX = -1f;
        private float leftVertX = -1f;

        private bool _hasFader = true;
        private bool _fadersEnabled = true;

        private int meterWidth = 0;
        private float top = 0;



        private float meterHeight = 0;
        /// <summary>
        /// Fader level in dB: a multiple of 0.5 from -40.5 to 16. wasFaderValueChanged tells the
        /// next paint that newXPos came from faderValueChanged.
        /// </summary>
        public float faderValue = 0;
        public bool wasFaderValueChanged = false;
        private float faderWidth = 0;
        private float faderX = 0;

        SKColor gray = SKColors.White.WithAlpha(128);
        SKColor darkGray = SKColors.White.WithAlpha(64);

        /// <summary>
        /// Canvas and image info from the latest paint. The touch handler reads info for its
        /// bounds.
        /// </summary>
        private SKCanvas canvas;
        private SKImageInfo info;

        /// <summary>
        /// Starts on channel _1 until Update supplies real meter data. The Channel property reads
        /// its channel from here.
        /// </summary>
        private MeterUpdateInfo MeterUpdateInfo = new MeterUpdateInfo(EightSeriesSignals._1, ChannelSettingsModel.SignalType.Reusable_asActual);

        /// <summary>
        /// Points MeterStack's bindings at this control and routes the canvas's paint and touch
        /// events to the handlers below.
        /// </summary>
        public Meter16Mobile()
        {
            InitializeComponent();
            MeterStack.BindingContext = this;

            MeterView.PaintSurface += MeterView_PaintSurface;
            MeterView.Touch += MeterView_Touch;
        }



        private bool isTouched
        {
            get
            {
                return _isTouched;
            }
            set
            {
                _isTouched = value;
            }
        }

        /// <summary>
        /// Clearing isTouched stops later moves from dragging the fader until a new press lands in
        /// the hit zone.
        /// </summary>
        public void StopTrackingFaderDrag()
        {
            isTouched = false;
        }

        /// <summary>
        /// The surface is repainted only when the value actually changes. Without a fader, both the
        /// thumb drawing and fader touch handling are skipped.
        /// </summary>
        public bool HasFader
        {
            set
            {
                if (_hasFader != value)
                {
                    _hasFader = value;
                    MeterView.InvalidateSurface();
                }
            }
            get { return _hasFader; }
        }

        /// <summary>
        /// Always repaints. While disabled, presses never start a drag and the thumb is not drawn.
        /// </summary>
        public void SetFaderUsable(bool enabled)
        {
            _fadersEnabled = enabled;
            MeterView.InvalidateSurface();
        }

        /// <summary>
        /// Setting true raises FaderTouched(true) at once. Setting false raises it about 100 ms
        /// later on the main thread, and it passes _isADrag as it stands at that moment, so a drag
        /// restarted within that gap reports true.
        /// </summary>
        private bool isADrag
        {
            get
            {
                return _isADrag;
            }
            set
            {
                _isADrag = value;

                if (_isADrag)
                {
                    FaderTouched?.Invoke(this, _isADrag);
                }
                else
                {
                    Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            FaderTouched?.Invoke(this, _isADrag);
                        });
                    });
                }

            }
        }


        /// <summary>
        /// Handles one touch event. A press inside the fader zone arms a drag, moves turn it into
        /// fader positions, and quick releases on Android become taps or swipes. A drag converts
        /// the thumb position to a half-dB step, raises FaderMoved with a 0..16383 value, and
        /// pushes the readout.
        /// </summary>
        private void MeterView_Touch(object sender, SKTouchEventArgs e)
        {

            // While the channel is linked, moves are dropped before any state changes, so neither
            // dragging nor swipe tracking happens. Presses and releases still run.
            if (LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool linked) && linked && e.ActionType == SKTouchAction.Moved)
            {
                return;
            }

            bool handled = true;

            // Sensitivity grows with the view's pixel height. For example, a Height of 100 at
            // scale 3 gives floor(300 / 226) = 1 pixel.
            dragSensitivity = (float)Math.Floor((MeterView.Height * scale) / 226);

            float currentActiveXPos = e.Location.X + dragSlop;
            currentActiveXPos = (float)Math.Min(currentActiveXPos, (float)info.Height);
            currentActiveXPos = (float)Math.Max(currentActiveXPos, 0f);

            float windowWidth = (float)info.Width;

            // The hit zone runs from two fader widths left of the thumb to two fader widths past
            // its right edge.
            float faderxPadding = faderWidth * 2;


            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:



                    // With faderX 100 and faderWidth 33, padding is 66, so a press arms the drag
                    // only for 34 < x < 199 (both bounds exclusive).
                    float maxFaderX = (faderX - faderxPadding);
                    float minFaderX = (faderX + faderWidth + faderxPadding);


                    if (_fadersEnabled)
                    {
                        if (minFaderX > e.Location.X)
                        {
                            if (maxFaderX < e.Location.X)
                            {
                                currentIsADrag = true;
                                startVal = e.Location.X;
                                isTouched = true;
                                myId = e.Id;
                                // Keeps the thumb at its offset from the finger. A press at x 150
                                // with faderX 100 gives -50, so the thumb's left edge stays 50 px
                                // left of the finger.
                                dragSlop = faderX - e.Location.X;

                                justReleased = false;
                                MeterView.InvalidateSurface();
                                handled = true;
                            }
                            else
                            {
                                currentIsADrag = false;
                            }
                        }
                        else
                        {
                            currentIsADrag = false;
                        }
                    }
                    else
                    {
                        currentIsADrag = false;
                    }

                    // The id is recorded for every press, inside the zone or not, so later moves
                    // and the release of this touch are followed.
                    myId = e.Id;
                    // Only Android starts swipe tracking and tap timing. Elsewhere, the default
                    // DateTime makes the release gap far above 500 ms, so Tapped and swipe events
                    // are not raised.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        trackingSwipe = 0;
                        tappedStartTime = DateTime.Now;
                    }
                    else
                    {
                        trackingSwipe = -1;
                        tappedStartTime = new DateTime();
                    }
                   
                    justPressed = true;
                    touchYPos = e.Location.Y;
                    touchXPos = e.Location.X;


                    break;

                case SKTouchAction.Moved:

                    if (e.Id == myId)
                    {

                        // Without a fader, moves are passed on unhandled and change no drag or
                        // swipe state.
                        if (!_hasFader)
                        {
                            e.Handled = false;
                            return;
                        }

                        // On the first move, the fader drag is given up when the vertical travel
                        // from the press (held in xDiff) exceeds the horizontal travel (held in
                        // yDiff). That leaves the gesture to swipe tracking.
                        if (justPressed)
                        {
                            float yDiff = Math.Abs(touchXPos - e.Location.X);
                            float xDiff = Math.Abs(touchYPos - e.Location.Y);

                            if (xDiff > yDiff)
                            {
                                isTouched = false;
                            }
                        }

                        if (isTouched)
                        {

                            handled = true;

                            // Travel is measured from startVal. Moving startVal after each step
                            // means the next step needs another dragSensitivity of travel.
                            float dragDiff = startVal - e.Location.X;

                            if (dragDiff > dragSensitivity || dragDiff < -dragSensitivity)
                            {
                                // Only a press that began in the hit zone can become a drag.
                                // Moving elsewhere on the meter never moves the fader.
                                if (currentIsADrag)
                                {
                                    isADrag = true;
                                    startVal = e.Location.X;
                                }
                            }
                        }

                        // Swipe tracking always compares against the press point, never against
                        // the previous move.
                        if (trackingSwipe >= 0)
                        {
                            handled = true;
                            if (trackingSwipe == 0)
                            {
                                // The direction is fixed by the first move whose vertical travel
                                // from the press exceeds swipeThreshold.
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
                            else
                            {
                                // Each later move on the chosen side of the press point adds one.
                                // A move back to or past the press level ends tracking for this
                                // touch.
                                if (swipeDirection == SwipeDirection.Down)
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

                    }

                    break;

                case SKTouchAction.Released:
                    if (e.Id == myId)
                    {
                        // Ends the drag; isADrag's setter reports FaderTouched(false) after its
                        // 100 ms delay.
                        isADrag = false;
                        currentIsADrag = false;
                        justReleased = true;
                        startVal = 0;
                        startValX = 0;
                        myId = -1;
                        // lastDrag is set to now, then put back to the default if no drag was
                        // being followed. After a real drag, faderValueChanged therefore ignores
                        // non-local values for 100 ms.
                        lastDrag = DateTime.Now;

                        // Press-to-release time. For example, a press at 0 ms and a release at 300
                        // ms passes the 500 ms tap limit, while 600 ms raises nothing.
                        TimeSpan dragDiff = lastDrag - tappedStartTime;
                        float swipeDistance = Math.Abs(e.Location.Y - touchYPos);

                        if (!isTouched)
                        {
                            lastDrag = new DateTime();
                        }

                        isTouched = false;

                        if (dragDiff.TotalMilliseconds < tappedMaxTimeMs)
                        {
                            // A swipe needs at least one committed move and total vertical travel
                            // above four thresholds. With a threshold of 10, a 50 px release is a
                            // swipe and a 30 px release is a tap.
                            if (trackingSwipe > 0 && swipeDistance > 4 * swipeThreshold)
                            {

                                // Without a fader, a swipe is passed on unhandled instead of
                                // raising SwipedUp or SwipedDown.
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
                        // Clears timing and swipe state so the next press starts fresh.
                        tappedStartTime = new DateTime();
                        trackingSwipe = -1;
                    }

                    break;

                // Any other action clears drag and swipe state. myId stays set, so the code below
                // still runs for this id.
                default:
                    isADrag = false;
                    currentIsADrag = false;
                    isTouched = false;
                    startVal = 0;
                    startValX = 0;
                    trackingSwipe = -1;

                    break;
            }

            // Events from other touches stop here. After a release, myId is -1, so the release
            // event itself also returns here, skipping the repaint and leaving e.Handled unset.
            if (e.Id != myId)
            {
                return;
            }

            if (e.ActionType != SKTouchAction.Pressed)
            {
                justPressed = false;
            }


            // Runs only while a drag is active and the press still counts as touching the fader.
            if (isADrag && isTouched)
            {

                // The thumb's left edge follows the finger by dragSlop, clamped between 0 and the
                // canvas width minus half a fader.
                newXPos = e.Location.X + dragSlop;

                if (newXPos < 0f) { newXPos = 0f; }
                if (newXPos > (float)MeterView.Width * scale - faderWidth / 2) { newXPos = (float)MeterView.Width * scale - faderWidth / 2; }

                float maxX = ((float)MeterView.Width * scale) - faderWidth / 2;

                // The position ratio maps linearly onto -40.5..16 dB, a 56.5 dB span. For example,
                // newXPos 500 with maxX 1000 gives 0.5 × 56.5 - 40.5 = -12.25 dB.
                float moveRatio = newXPos / maxX;

                float faderValueFloat = 56.5f;

                faderValue = (moveRatio * faderValueFloat) - 40.5f;

                // Snaps to half-dB steps. -12.25 doubles to -24.5, Math.Round rounds the midpoint
                // to the even -24, and halving gives -12.0.
                faderValue *= 2;
                faderValue = (float)Math.Round(faderValue);
                faderValue /= 2;

                // Puts the thumb back on the snapped step. For -12.0, the ratio becomes 28.5 /
                // 56.5 ≈ 0.5044, so newXPos becomes about 504.4.
                moveRatio = (faderValue + 40.5f) / faderValueFloat;
                newXPos = moveRatio * maxX;

                float decibelMin = -40.5f;
                float decibelMax = 16.0f;

                // Scales the snapped dB onto 0..16383. For -12.0, 0.5044 × 16383 ≈ 8263.98, which
                // the cast truncates to 8263. faderValueChanged applies the inverse mapping.
                ushort faderC = (ushort)(((faderValue - decibelMin) / (decibelMax - decibelMin)) * 16383f);

                FaderMoved(this, faderC);

                // Marks this as a local drag, so incoming remote values are held off for 100 ms.
                // Clearing the tap timing and swipe state keeps the drag's release from raising
                // Tapped or a swipe.
                lastDrag = DateTime.Now;
                tappedStartTime = new DateTime();
                trackingSwipe = -1;


                DoFaderReadoutUpdate();
                               

            }

            // Repaints for every event that reaches this point.
            MeterView.InvalidateSurface();
            e.Handled = handled;
        }

        /// <summary>
        /// Rebuilds the children of MeterStack when the layout flips between horizontal and
        /// vertical, or on the first valid size. It then resets scale and rightVertX so the next
        /// paint recomputes them for the new size.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Negative sizes can arrive before layout is complete. They are skipped so that
            // _doInitialSize keeps waiting for a real size.
            if (height < 0 || width < 0)
            {
                return;
            }

            scale = -1f;
            rightVertX = -1f;

            if (!IsVertical)
            {
                // Horizontal layout: the meter canvas first, then a grid holding the pre-fade and
                // post-fade limiter indicators side by side.
                if (MeterStack.Orientation != StackOrientation.Horizontal || _doInitialSize)
                {
                    MeterStack.Orientation = StackOrientation.Horizontal;
                    MeterStack.Children.Clear();

                    PreFadeLimiterIndicator.HeightRequest = MeterView.Height;
                    PostFadeLimiterIndicator.HeightRequest = MeterView.Height;

                    double indicatorWidth = Math.Max(width / 20, 2);
                    indicatorWidth = Math.Min(indicatorWidth, 5);

                    // Both indicators are fixed at 10 units wide, matching the grid's two 10-unit
                    // columns.
                    PreFadeLimiterIndicator.WidthRequest = 10;
                    PostFadeLimiterIndicator.WidthRequest = 10;

                    MeterStack.Children.Add(MeterView);
                    // With numbers and a line, the indicators drop 13 units so they line up under
                    // the tick labels.
                    if (DrawNumbersAndLine)
                    {
                        PreFadeLimiterIndicator.Margin = new Thickness(0, 13, 0, 0);
                        PostFadeLimiterIndicator.Margin = new Thickness(0, 13, 0, 0);
                    }

                    var LimIndContainer = new Grid();
                    LimIndContainer.ColumnSpacing = 1;
                    ColumnDefinitionCollection columnDefs = new ColumnDefinitionCollection();
                    RowDefinitionCollection rowDefs = new RowDefinitionCollection();
                    var contents1ColumnDef = new ColumnDefinition();
                    contents1ColumnDef.Width = 10;
                    RowDefinition contentsRow = new RowDefinition();


                    columnDefs.Add(contents1ColumnDef);
                    columnDefs.Add(contents1ColumnDef);
                    LimIndContainer.ColumnDefinitions = columnDefs;

                    rowDefs.Add(contentsRow);
                    LimIndContainer.RowDefinitions = rowDefs;
                    Grid.SetRow(PostFadeLimiterIndicator, 0);
                    Grid.SetRow(PreFadeLimiterIndicator, 0);
                    Grid.SetColumn(PreFadeLimiterIndicator, 0);
                    Grid.SetColumn(PostFadeLimiterIndicator, 1);
                    LimIndContainer.Children.Add(PreFadeLimiterIndicator);
                    LimIndContainer.Children.Add(PostFadeLimiterIndicator);
                    LimIndContainer.Margin = 0;

                    // LimLabel spans both indicator columns above them, and only when numbers and
                    // a line are drawn.
                    if (DrawNumbersAndLine)
                    {
                        LimLabel.FontSize = 8;
                        LimLabel.VerticalOptions = LayoutOptions.Start;
                        LimLabel.VerticalTextAlignment = TextAlignment.End;
                        LimLabel.HorizontalOptions = LayoutOptions.Center;
                        Grid.SetRow(LimLabel, 0);
                        Grid.SetColumn(LimLabel, 0);
                        Grid.SetColumnSpan(LimLabel, 2);
                        LimIndContainer.Children.Add(LimLabel);
                    }

                    MeterStack.Children.Add(LimIndContainer);

                }
            }
            else
            {
                if (MeterStack.Orientation != StackOrientation.Vertical || _doInitialSize)
                {
                    MeterStack.Orientation = StackOrientation.Vertical;
                    MeterStack.Children.Clear();

                    // Vertical layout: the indicator grid sits above the canvas. Its column gets
                    // the width minus 35 when the width is more than 35.
                    if (width > 35)
                    {
                        width -= 35;
                    }

                    IndCol.Width = width;


                    MeterStack.Children.Add(IndGrid);
                    MeterStack.Children.Add(MeterView);


                }
            }

            _doInitialSize = false;

        }

        /// <summary>
        /// Sizes LimCol to leftVertX and IndCol to the space up to rightVertX. A bound still at -1
        /// counts as 0, and a negative remainder becomes 0.
        /// </summary>
        private void setLimAreaWidths()
        {
            float limWidth = leftVertX < 0f ? 0f : leftVertX;
            float indWidth = (rightVertX < 0f ? 0f : rightVertX) - limWidth;

            if (indWidth < 0f)
            {
                indWidth = 0f;
            }

            IndCol.Width = indWidth;
            LimCol.Width = limWidth;
        }


        /// <summary>
        /// The horizontal scale spans 50 dB (1 - 1 + 50), while the vertical scale spans the full
        /// 51 dB from -50 to +1.
        /// </summary>
        private float _meterRange
        {
            get
            {
                if (!IsVertical)
                {
                    return (_meterRMSMax - 1f - _meterRMSMin);
                }
                else
                {
                    return (_meterRMSMax - _meterRMSMin);
                }
            }
        }

        /// <summary>
        /// The getter and setter both go by the current layout, so each layout keeps its own
        /// boundary positions.
        /// </summary>
        private float MaxGreenPos
        {
            get
            {
                if (!IsVertical)
                {
                    return _maxGreenPosHorz;
                }
                else
                {
                    return _maxGreenPosVert;
                }
            }
            set
            {
                if (IsVertical)
                {
                    _maxGreenPosVert = value;
                }
                else
                {
                    _maxGreenPosHorz = value;
                }
            }
        }

        private float MaxYellowPos
        {
            get
            {
                if (!IsVertical)
                {
                    return _maxYellowPosHorz;
                }
                else
                {
                    return _maxYellowPosVert;
                }
            }
            set
            {
                if (IsVertical)
                {
                    _maxYellowPosVert = value;
                }
                else
                {
                    _maxYellowPosHorz = value;
                }
            }
        }

        private float MaxOrangePos
        {
            get
            {
                if (!IsVertical)
                {
                    return _maxOrangePosHorz;
                }
                else
                {
                    return _maxOrangePosVert;
                }
            }
            set
            {
                if (IsVertical)
                {
                    _maxOrangePosVert = value;
                }
                else
                {
                    _maxOrangePosHorz = value;
                }
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
        }

        /// <summary>
        /// Width and height are in device-independent units. A square control counts as vertical.
        /// </summary>
        private bool IsVertical
        {
            get
            {
                return Width <= Height;
            }
        }

        /// <summary>
        /// Canvas pixels per device-independent unit, never below 1. For example, a 300 px canvas
        /// on a 100-unit view gives 3.
        /// </summary>
        private void setScale(SKImageInfo info)
        {
            scale = (float)(info.Width / Width);

            if (scale < 1f)
            {
                scale = 1f;
            }
        }

        /// <summary>
        /// Centres the vertical meter. With a 300 px canvas at scale 3, totalW is min(300, 240) =
        /// 240 and the offset is 30. That puts rightVertX at 240 - 45 + 30 = 225 and leftVertX at
        /// 60 + 30 = 90.
        /// </summary>
        private void setVertX(SKImageInfo info)
        {
            totalW = Math.Min(info.Width, VERTICAL_METER_MAX_WIDTH * scale);
            vertXOffset = (info.Width - totalW) / 2;

            rightVertX = totalW - BIG_TICK_LENGTH * scale + vertXOffset;
            leftVertX = 20 * scale + vertXOffset; ;

            if (rightVertX > leftVertX)
            {
                // Converts the bar width back to layout units when the meter is offset. In the
                // example, (225 - 90) / 3 = 45.
                IndCol.Width = (vertXOffset < 0.01 ? rightVertX - leftVertX : (rightVertX - leftVertX ) / scale);
            }

            LimCol.Width = 20;
            // The indicator grid gets the same side margin as the centred meter, in layout units:
            // 10 each side in the example.
            IndGrid.Margin = new Thickness(vertXOffset / scale, 0, vertXOffset / scale, 0);
        }

        /// <summary>
        /// Builds a rectangle across the meter from start to end along the level axis. Vertically,
        /// the x bounds come from setVertX, and end is the upper edge because a louder level has a
        /// smaller y.
        /// </summary>
        private SKRect MakeMeterRect(float start, float end, SKImageInfo info)
        {
            if (IsVertical)
            {
                return new SKRect(leftVertX, end, rightVertX, start);
            }
            else
            {
                if (DrawNumbersAndLine)
                {
                    // Horizontally, the bar starts below the tick strip: 14 × scale + 1 with
                    // numbers and a line, 5 × scale + 1 with numbers only, or at the top edge
                    // otherwise.
                    return new SKRect(start, 14 * scale + 1, end, info.Height);
                }
                else
                {
                    return new SKRect(start, DrawNumbers ? 5 * scale + 1 : 0, end, info.Height);
                }
            }
        }

        /// <summary>
        /// Places an offset on the level axis: x for horizontal, y for vertical. The band gradients
        /// run along this axis.
        /// </summary>
        private SKPoint MakeMeterPoint(float offset, SKImageInfo info)
        {
            if (!IsVertical)
            {
                return new SKPoint(offset, 0);
            }
            else
            {
                return new SKPoint(0, offset);
            }
        }

        /// <summary>
        /// Returns the cached background for the current layout. In the horizontal layout,
        /// DrawNumbers chooses between the two horizontal bitmaps.
        /// </summary>
        private SKBitmap BackgroundBitmap
        {
            get
            {
                if (!IsVertical)
                {
                    if (DrawNumbers)
                    {
                        return _meterbackgroundHorzHasNumbers;
                    }
                    else
                    {
                        return _meterBackgroundHorz;
                    }
                }
                else
                {
                    return _meterBackgroundVert;
                }
            }
            // Assigning a new bitmap disposes the one it replaces, so nothing may keep using a
            // bitmap after it has been swapped out.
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

        /// <summary>
        /// Mirrors BackgroundBitmap: one tick bitmap per layout, with the horizontal choice made by
        /// DrawNumbers and disposal of the replaced bitmap.
        /// </summary>
        private SKBitmap TicksBitmap
        {
            get
            {
                if (!IsVertical)
                {
                    if (DrawNumbers)
                    {
                        return _meterTicksHorzHasNumbers;
                    }
                    else
                    {
                        return _meterTicksHorz;
                    }
                }
                else
                {
                    return _meterTicksVert;
                }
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
                    if (DrawNumbers)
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
        }

        /// <summary>
        /// Clamps to -50..+1 dB and maps linearly. For example, -20 dB on a 500 px horizontal
        /// canvas is 500 × 30 / 50 = 300. On a 510 px vertical canvas, it is 510 - 510 × 30 / 51 =
        /// 210, because y grows downward.
        /// </summary>
        private float dBtoPos(float dB, SKImageInfo info)
        {
            dB = Math.Min(_meterRMSMax, dB);
            dB = Math.Max(_meterRMSMin, dB);
            float offset = dB - _meterRMSMin;

            if (!IsVertical)
            {
                return (info.Width * offset) / _meterRange;
            }
            else
            {
                return (info.Height - (info.Height * offset) / _meterRange);
            }
        }

        /// <summary>
        /// Treats the byte as a fraction of the range ending at 0 dB. 255 gives 0 dB, 0 gives
        /// -range, and 128 horizontally gives 128 / 255 × 50 - 50 ≈ -24.9 dB. The position is
        /// truncated to an int.
        /// </summary>
        private int MeterUpdateValueToPos(byte value, SKImageInfo info)
        {
            float dBval = (((float)value) / 255 * _meterRange) - _meterRange;
            return (int)dBtoPos(dBval, info);
        }

        private float GetPeakIndicatorSize(double s)
        {
            // Indicator size is proportional to the scale, with a minimum scale of 1.
            s = Math.Max(1, s);

            // The marker is 3 pixels per unit of scale deep in the vertical layout and 6 in the
            // horizontal one.
            if (IsVertical)
            {
                return (float)(3.0 * s);
            }
            else
            {
                return (float)(6.0 * s);
            }
        }

        /// <summary>
        /// Colours the peak marker by the band its position falls in. Beyond the yellow boundary it
        /// is orange, and beyond the green boundary it is yellow.
        /// </summary>
        private SKColor GetPeakIndicatorColor(float pos)
        {
            if (!IsVertical)
            {
                if (pos > MaxYellowPos)
                {
                    return _orange;
                }
                else if (pos > MaxGreenPos)
                {
                    return _yellow;
                }
                else
                {
                    return _green;
                }
            }
            else
            {
                // In the vertical layout, a louder level has a smaller y, so the comparisons flip.
                if (pos < MaxYellowPos)
                {
                    return _orange;
                }
                else if (pos < MaxGreenPos)
                {
                    return _yellow;
                }
                else
                {
                    return _green;
                }
            }
        }

        /// <summary>
        /// Paints the three level bands into one bitmap the size of the background rect, and
        /// records each band's far edge as the boundary used for peak colouring. The bitmap is
        /// stored through BackgroundBitmap, which disposes the old one.
        /// </summary>
        private void MakeMeterBackgroundBitmap(SKImageInfo info)
        {
            SKRect dimt = MakeMeterBackgroundRect(info);
            SKBitmap bitmap = new SKBitmap((int)dimt.Width, (int)dimt.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                SKColor[] colors;

                // The first band runs from -50 dB to the green limit. Each later band starts where
                // the previous one ended.
                float start = dBtoPos(_meterRMSMin, info);
                float end = dBtoPos(_maxGreenRMS, info);

                MaxGreenPos = end;

                var rect = MakeMeterRect(start, end, info);

                colors = new SKColor[] { _bottomStart, _bottomEnd };

                using (var shader = SKShader.CreateLinearGradient(
                                         MakeMeterPoint(start, info), MakeMeterPoint(end, info),
                                         colors, null,
                                         SKShaderTileMode.Clamp))

                using (var paint = new SKPaint { Shader = shader })
                {
                    // The rect is in canvas coordinates, so its fixed cross-axis offset is removed
                    // to draw it inside the bitmap. The paint handler draws the bitmap back into
                    // the background rect.
                    if (IsVertical)
                    {
                        rect.Offset(-rect.Left, 0);
                    }
                    else
                    {
                        rect.Offset(0, -rect.Top);
                    }
                    canvas.DrawRect(rect, paint);
                }

                start = end;
                end = dBtoPos(_maxYellowRMS, info);

                MaxYellowPos = end;

                rect = MakeMeterRect(start, end, info);

                colors = new SKColor[] { _middleStart, _middleEnd };

                using (var shader = SKShader.CreateLinearGradient(
                                        MakeMeterPoint(start, info), MakeMeterPoint(end, info),
                                        colors, null,
                                         SKShaderTileMode.Clamp))

                using (var paint = new SKPaint { Shader = shader })
                {
                    if (IsVertical)
                    {
                        rect.Offset(-rect.Left, 0);
                    }
                    else
                    {
                        rect.Offset(0, -rect.Top);
                    }
                    canvas.DrawRect(rect, paint);
                }

                start = end;
                end = dBtoPos(_maxOrangeRMS, info);

                MaxOrangePos = end;

                rect = MakeMeterRect(start, end, info);
                colors = new SKColor[] { _topStart, _topEnd };

                using (var shader = SKShader.CreateLinearGradient(
                                        MakeMeterPoint(start, info), MakeMeterPoint(end, info),
                                        colors, null,
                                        SKShaderTileMode.Clamp))

                using (var paint = new SKPaint { Shader = shader })
                {
                    if (IsVertical)
                    {
                        rect.Offset(-rect.Left, 0);
                    }
                    else
                    {
                        rect.Offset(0, -rect.Top);
                    }
                    canvas.DrawRect(rect, paint);
                }
            }

            // Stored only after all three bands are painted, so the cache never holds a half-drawn
            // bitmap.
            BackgroundBitmap = bitmap;
        }

        /// <summary>
        /// Replaces both fader bitmaps with full-canvas bitmaps: a transparent background and a
        /// translucent rounded thumb. It also sets faderWidth and FaderHeight, which the touch
        /// handler and the paint handler use.
        /// </summary>
        private void MakeFaderBitmaps(SKImageInfo info)
        {
            if (FaderBackgroundBitmap != null)
            {
                FaderBackgroundBitmap?.Dispose();
                FaderBackgroundBitmap = null;
            }

            if (FaderThumbBitmap != null)
            {
                FaderThumbBitmap?.Dispose();
                FaderThumbBitmap = null;
            }



            SKBitmap bitmap = new SKBitmap(info);
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
            }

            FaderBackgroundBitmap = bitmap;

            // The integer division runs before the conversion to float. A 300 px canvas gives 600
            // / 18 = 33 px.
            faderWidth = (2 * info.Width) / 18;
            SKRect dim = MakeMeterRect(0, faderWidth, info);

            // In the horizontal layout, the thumb height is the bar height below the tick strip.
            FaderHeight = dim.Height;

            SKBitmap faderBm = new SKBitmap(info);
            using (SKCanvas canvas = new SKCanvas(faderBm))
            {
                canvas.Clear(SKColors.Transparent);
                using (var paint = new SKPaint
                {
                    Color = SKColors.White.WithAlpha(128),
                    StrokeWidth = 1
                })
                {
                    SKRect r = new SKRect(0, 0, faderWidth, FaderHeight);

                    canvas.DrawRoundRect(new SKRoundRect(r, 5f), paint);
                }
            }

            FaderThumbBitmap = faderBm;

        }

        /// <summary>
        /// Draws the scale marks onto a transparent, full-canvas bitmap and stores it through
        /// TicksBitmap. In the vertical layout, the marks extend right from rightVertX. In the
        /// horizontal layout, they are short marks across the top, with labels when
        /// DrawNumbersAndLine is set.
        /// </summary>
        private void MakeMeterTicksBitmap(SKImageInfo info)
        {
            SKBitmap bitmap = new SKBitmap(info);

            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);

                // Lengths, stroke and text size are given in layout units and multiplied by scale
                // to get canvas pixels.
                float bigTickLength = BIG_TICK_LENGTH * scale;
                float smallTickLength = SMALL_TICK_LENGTH * scale;
                float width = 1 * scale;
                float textSize = 10 * scale;

                using (SKPaint linePaint = new SKPaint
                {
                    Color = SKColors.LightGray,
                    StrokeWidth = width,
                    TextSize = textSize
                })
                {
                    // Major marks at -50, -30, -20, -12, -6 and 0 dB, so the band boundaries are
                    // always marked.
                    float[] bigTicks = { _meterRMSMin, -30, _maxGreenRMS, _maxYellowRMS, -6, 0 };
                    float[] smallTicks = { };

                    float[] textTicks = { };

                    // Uses the rightVertX value that setVertX computed during this paint.
                    float xval = rightVertX;

                    foreach (float dB in bigTicks)
                    {
                        float pos = dBtoPos(dB, info);
                        if (IsVertical)
                        {
                            SKPoint sP = new SKPoint(xval, pos);
                            SKPoint eP = new SKPoint(xval + bigTickLength, pos);
                            canvas.DrawLine(sP, eP, linePaint);
                        }
                        else
                        {
                            if (DrawNumbersAndLine)
                            {
                                // Each mark has a 2 px stub at the top and another at 11..12 ×
                                // scale, with the label baseline between them at 9 × scale.
                                SKPoint sP = new SKPoint(pos, 0);
                                SKPoint eP = new SKPoint(pos, 2);
                                canvas.DrawLine(sP, eP, linePaint);
                                sP = new SKPoint(pos, 11 * scale);
                                eP = new SKPoint(pos, 12 * scale);
                                canvas.DrawLine(sP, eP, linePaint);

                                // -6 and 0 shift left by 6 × scale, and -30, -20 and -12 by 9 ×
                                // scale. -50 fails both tests and stays unshifted at its position,
                                // the left edge.
                                float textY = 9 * scale;
                                float textX = dBtoPos(dB, info);

                                //Adjusting scrawl of max value a tiny bit as it kinda goes past.
                                if ((int)dB > -10)
                                {
                                    textX -= 6 * scale;
                                }
                                else if ((int)dB > -50)
                                {
                                    textX -= 9 * scale;
                                }

                                canvas.DrawText(dB.ToString(), textX, textY, linePaint);
                            }
                            else
                            {
                                SKPoint sP = new SKPoint(pos, 0);
                                SKPoint eP = new SKPoint(pos, 7);
                                canvas.DrawLine(sP, eP, linePaint);
                            }
                        }
                    }

                    foreach (float dB in smallTicks)
                    {
                        float pos = dBtoPos(dB, info);
                        if (IsVertical)
                        {
                            SKPoint sP = new SKPoint(xval, pos);
                            SKPoint eP = new SKPoint(xval + smallTickLength, pos);
                            canvas.DrawLine(sP, eP, linePaint);
                        }
                        else
                        {
                            SKPoint sP = new SKPoint(pos, 0);
                            SKPoint eP = new SKPoint(pos, 2);
                            canvas.DrawLine(sP, eP, linePaint);
                            sP = new SKPoint(pos, 11 * scale);
                            eP = new SKPoint(pos, 12 * scale);
                            canvas.DrawLine(sP, eP, linePaint);

                            float textY = 9 * scale;
                            float textX = dBtoPos(dB, info);

                            //Adjusting scrawl of max value a tiny bit as it kinda goes past.
                            if ((int)dB > -10)
                            {
                                textX -= 6 * scale;
                            }
                            else if ((int)dB > -50)
                            {
                                textX -= 9 * scale;
                            }

                            canvas.DrawText(dB.ToString(), textX, textY, linePaint);
                        }
                    }

                    foreach (float dB in textTicks)
                    {
                        if (IsVertical)
                        {
                            float pos = dBtoPos(dB, info);
                            float xPos = leftVertX - 20 * scale;
                            if ((int)dB == 0)
                            {
                                pos += 4 * scale;
                                xPos += 9 * scale;
                            }
                            else if (dB > -10)
                            {
                                xPos += 5 * scale;
                                pos += 4 * scale;
                            }
                            else if ((int)dB != (int)textTicks[0])
                            {
                                pos += 4 * scale;
                            }
                            canvas.DrawText(dB.ToString(), xPos, pos, linePaint);
                        }
                    }
                }
            }

            TicksBitmap = bitmap;
        }

        /// <summary>
        /// Covers the whole -50..+1 dB scale. The cache check and the paint handler both use this
        /// rect, so the background bitmap always matches where it is drawn.
        /// </summary>
        private SKRect MakeMeterBackgroundRect(SKImageInfo info)
        {
            return MakeMeterRect(dBtoPos(_meterRMSMin, info), dBtoPos(_meterRMSMax, info), info);
        }

        /// <summary>
        /// Rebuilds every cached bitmap whose size no longer matches this canvas. It returns false
        /// if any bitmap was rebuilt, and the paint handler uses that to decide whether to draw the
        /// ticks on non-Android platforms.
        /// </summary>
        private bool ValidateBitmapCache(SKImageInfo info)
        {
            bool valid = true;

            SKRect dim = MakeMeterBackgroundRect(info);

            if (BackgroundBitmap == null || BackgroundBitmap.Width != (int)dim.Width || BackgroundBitmap.Height != (int)dim.Height)
            {
                MakeMeterBackgroundBitmap(info);
                valid = false;
            }

            if (TicksBitmap == null || TicksBitmap.Width != info.Width || TicksBitmap.Height != info.Height)
            {
                MakeMeterTicksBitmap(info);
                valid = false;
            }

            if (FaderBackgroundBitmap == null || FaderBackgroundBitmap.Width != info.Width || FaderBackgroundBitmap.Height != info.Height ||
                FaderThumbBitmap == null || FaderThumbBitmap.Width != info.Width || FaderThumbBitmap.Height != info.Height)
            {
                MakeFaderBitmaps(info);
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Moves the fader to a 0..16383 value from outside the touch handler, snapped to half-dB
        /// steps. It repositions the thumb and pushes the readout only when the position actually
        /// changes.
        /// </summary>
        public void faderValueChanged(float value, bool localUpdate)
        {
            float max = 16;
            float min = -40.5f;

            // The inverse of the drag mapping. For example, 8192 / 16383 × 56.5 - 40.5 ≈ -12.25,
            // which snaps to -12.0 as in the drag.
            float ratio = (value / 16383);

            float newFaderValue = (ratio * (max - min)) + min;

            newFaderValue *= 2;
            newFaderValue = (float)Math.Round(newFaderValue);
            newFaderValue /= 2;

            // A local update refreshes lastDrag. Other updates are dropped within 100 ms of it, so
            // they don't pull the thumb away from a finger that is still dragging.
            if (localUpdate)
            {
                lastDrag = DateTime.Now;
            }
            else
            {
                if ((DateTime.Now - lastDrag).TotalMilliseconds < 100)
                {
                    return;
                }
            }

            justReleased = false;

            faderValue = newFaderValue;

            // Uses the same maxX as the drag. -12.0 lands at 28.5 / 56.5 of maxX, the same spot a
            // drag would snap to.
            float maxX = ((float)MeterView.Width * scale) - faderWidth / 2;

            float xpos = ((faderValue + 40.5f) / (max - min)) * maxX;

            if (xpos != newXPos)
            {
                newXPos = xpos;
                // Tells the next paint to clamp newXPos before it draws the thumb there.
                wasFaderValueChanged = true;
                MeterView.InvalidateSurface();

                DoFaderReadoutUpdate();
            }

        }

        /// <summary>
        /// Sends the current fader level as text and starts the 2-second revert timer that Update
        /// checks.
        /// </summary>
        private void DoFaderReadoutUpdate()
        {
            string readout = "-Inf";

            // Only the lowest step, -40.5, reads "-Inf", because the next step, -40.0, is above
            // -40.1. Other values are padded to five characters, so 6.5 becomes "  6.5 db".
            if (faderValue > -40.1f)
            {
                readout = $"{faderValue,5:F1} db";
            }

            UpdateFaderReadout.Invoke(this, readout);
            needsReverting = true;
            lastFaderReadoutUpdate = DateTime.Now;
        }

        /// <summary>
        /// Paints one frame in layers: level bands, a black mask over the unlit part, the peak
        /// marker, the ticks, the track name, then the fader thumb. The size-dependent values are
        /// computed first, because the bitmap cache and the touch handler both rely on them.
        /// </summary>
        private void MeterView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            info = e.Info;

            meterWidth = info.Width;

            // These run on the first paint after OnSizeAllocated resets them. setVertX needs
            // scale, so the order matters.
            if (scale < 0)
            {
                setScale(info);
            }

            if (rightVertX < 0)
            {
                setVertX(info);
            }

            if (swipeThreshold < info.Height / 4)
            {
                swipeThreshold = info.Height / 4;
            }

            SKSurface surface = e.Surface;
            canvas = surface.Canvas;

            canvas.Clear();

            bool validity = ValidateBitmapCache(info);

            SKRect meterRect = MakeMeterBackgroundRect(info);

            canvas.DrawBitmap(BackgroundBitmap, meterRect);

            // Black covers the bar from the RMS level up to the 0 dB position, leaving only the
            // lit part in colour.
            float rmsPos = MeterUpdateValueToPos(MeterUpdateInfo.RMS, info);

            top = MeterUpdateValueToPos(255, info);
            meterHeight = top - rmsPos;

            SKRect masker = MakeMeterRect(rmsPos, top, info);

            using (SKPaint paint = new SKPaint())
            {
                paint.Color = SKColors.Black;
                canvas.DrawRect(masker, paint);
            }

            // The peak marker is drawn after the mask, so it stays visible above the RMS level.
            float peakPos = MeterUpdateValueToPos(MeterUpdateInfo.Peak, info);
            float size = GetPeakIndicatorSize(info.Width / Width);
            if (IsVertical)
            {
                // Since y grows downward, the vertical marker spans from the peak position to size
                // pixels below it. The horizontal marker ends at the peak.
                peakPos += size;
            }

            masker = MakeMeterRect(peakPos - size, peakPos, info);
            using (SKPaint paint = new SKPaint())
            {
                paint.Color = GetPeakIndicatorColor(peakPos);
                canvas.DrawRect(masker, paint);
            }

            if (DrawNumbers)
            {
                // Ticks are drawn only when DrawNumbers is set, and then on every Android frame,
                // but elsewhere only on frames where the cache was just rebuilt.
                if (Device.RuntimePlatform == Device.Android || !validity)
                {
                    canvas.DrawBitmap(TicksBitmap, new SKPoint(0, 0));
                }
            }

            var strokeWidth = 1 * scale;
            var textSize = (float)Device.GetNamedSize(NamedSize.Small, typeof(Label)) * scale;

            var textX = (int)5f;
            // The name sits 16 px below mid-height, or 23 px with numbers and a line. For example,
            // a 100 px canvas puts its baseline at 66 or 73.
            var textY = info.Height - (info.Height / 2 - 16);

            if (DrawNumbersAndLine)
            {
                textY = info.Height - (info.Height / 2 - 23);
            }

            using (SKPaint paint = new SKPaint())
            {
                paint.Color = SKColors.White;
                paint.StrokeWidth = strokeWidth;
                paint.TextSize = textSize;

                canvas.DrawText(TrackName ?? string.Empty, textX, textY, paint);
            }

            // Without a fader, or with faders disabled, the frame ends here without a thumb.
            if (!_hasFader) { return; }
            if (!_fadersEnabled) { return; }
            masker = MakeMeterRect(rmsPos, top, info);

            // A linked channel's thumb is drawn at half the normal alpha, matching the touch
            // handler's refusal to drag it.
            var faderColor = LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool linked) && linked ? darkGray : gray;

            // A value that came from faderValueChanged is clamped to the same range as a drag
            // before the thumb is placed, and the flag is cleared so this happens once.
            if (wasFaderValueChanged)
            {
                if (newXPos < 0f) { newXPos = 0f; }
                else if (newXPos > (float)MeterView.Width * scale - faderWidth / 2) { newXPos = (float)MeterView.Width * scale - faderWidth / 2; }
                if (wasFaderValueChanged) { wasFaderValueChanged = false; }
                faderX = newXPos;

                using (SKPaint paint = new SKPaint
                {
                    Color = faderColor,
                    StrokeWidth = 1
                })
                {
                    // The thumb starts at the top of the bar area and is FaderHeight tall, with 7
                    // px rounded corners.
                    var faderRectangle = new SKRect(faderX, masker.Top, faderX + faderWidth, masker.Top + FaderHeight);
                    canvas.DrawRoundRect(new SKRoundRect(faderRectangle, 7), paint);
                }
            }
            else
            {
                faderX = newXPos;
                using (SKPaint paint = new SKPaint
                {
                    Color = faderColor,
                    StrokeWidth = 1
                })
                {
                    var faderRectangle = new SKRect(faderX, masker.Top, faderX + faderWidth, masker.Top + FaderHeight);
                    canvas.DrawRoundRect(new SKRoundRect(faderRectangle, 7), paint);
                }
            }
        }

        /// <summary>
        /// Bindable properties for XAML. By default, the pre-fade indicator is off, the post-fade
        /// one is on, numbers with a line are off, and the name reads "Track Name".
        /// </summary>
        public bool HasPreFadeLimiterIndicator
        {
            get { return (bool)GetValue(HasPreFadeLimiterIndicatorProperty); }
            set { SetValue(HasPreFadeLimiterIndicatorProperty, value); }
        }

        public bool HasPostFadeLimiterIndicator
        {
            get { return (bool)GetValue(HasPostFadeLimiterIndicatorProperty); }
            set { SetValue(HasPostFadeLimiterIndicatorProperty, value); }
        }

        public bool DrawNumbersAndLine
        {
            get { return (bool)GetValue(DrawNumbersAndLineProperty); }
            set { SetValue(DrawNumbersAndLineProperty, value); }
        }

        public string TrackName
        {
            get { return (string)GetValue(TrackNameProperty); }
            set { SetValue(TrackNameProperty, value); }
        }

        public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty =
            BindableProperty.Create("HasPreFadeLimiterIndicator",
                                    typeof(bool),
                                    typeof(Meter),
                                    default(bool));

        public static readonly BindableProperty HasPostFadeLimiterIndicatorProperty =
            BindableProperty.Create("HasPostFadeLimiterIndicator",
                                    typeof(bool),
                                    typeof(Meter),
                                    true);

        public static readonly BindableProperty DrawNumbersAndLineProperty =
            BindableProperty.Create("DrawNumbersAndLine",
                typeof(bool),
                typeof(Meter),
                default(bool));

        public static readonly BindableProperty TrackNameProperty =
            BindableProperty.Create("TrackName",
                typeof(string),
                typeof(MeterMobile),
                "Track Name");

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Builds a fresh MeterUpdateInfo that keeps only the channel and signal type, then passes
        /// it through Update so the same repaint and indicator logic runs.
        /// </summary>
        public void Clear()
        {

            MeterUpdateInfo = new MeterUpdateInfo(MeterUpdateInfo.Channel, MeterUpdateInfo.SignalType);
            Update(MeterUpdateInfo);
        }

        /// <summary>
        /// Stores the new levels for the next paint, then updates both limiter indicators.
        /// </summary>
        public void Update(MeterUpdateInfo info)
        {
            MeterUpdateInfo = info;

            // A readout that was pushed more than 2000 ms before this call is reverted once.
            // needsReverting stops it from being raised again.
            if (lastFaderReadoutUpdate.AddMilliseconds(2000).CompareTo(DateTime.Now) < 0 && needsReverting)
            {
                needsReverting = false;
                RevertFaderReadout.Invoke(this, null);
            }

            MeterView.InvalidateSurface();

            // A clipped update turns both indicators orange. Otherwise, each one lights on its own
            // limiter flag, yellow for post-fade and a lighter yellow for pre-fade, and is black
            // when its flag is clear.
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
                    PreFadeLimiterIndicator.Color = Color.FromRgb(254, 242, 102); //lighter yellow
                }
                else
                {
                    PreFadeLimiterIndicator.Color = Color.Black;
                }

            }
        }
    }
}
