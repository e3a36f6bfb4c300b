/*
 * Draws a channel level meter and an optional fader thumb on a SkiaSharp canvas. The layout is
 * vertical when the view is at least as tall as it is wide, and horizontal otherwise. Update
 * stores a MeterUpdateInfo, sets the limiter lamps and requests a repaint. MeterView_PaintSurface
 * then turns the RMS and peak bytes into pixel positions through dBtoPos and draws four layers in
 * order: a cached gradient background, a black cover above the RMS level, a peak bar and the tick
 * bitmap, with the fader on top. Touch drags become a gain in half-dB steps, sent out as a 0–16383
 * value through FaderMoved and shown through UpdateFaderReadout. faderValueChanged applies values
 * in the other direction and drops non-local ones that arrive within 100 ms of a local drag. scale
 * and the vertical x bounds are reset on every size allocation and recomputed lazily on the next
 * paint, before the bitmap caches are checked.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SuperWingman.Models;
using System.Xml.Linq;
using SuperWingman.Meters;
using SuperWingman.Utilities;
using System.Linq;
using SuperWingman.Graphics;
using System.Windows.Input;
using Xamarin.Essentials;
using SuperWingman.ViewModels;
using ChannelSettingsModel = SuperWingman.Models.ChannelSettingsModel;

namespace SuperWingman.CustomControls
{
    public partial class Meter16 : ContentView
    {
        // Meter gradient stuff
        static readonly SKColor _green = new SKColor(109, 195, 2);
        static readonly SKColor _yellow = new SKColor(255, 171, 59);
        static readonly SKColor _orange = new SKColor(196, 0, 4);

        /// <summary>
        /// Each band starts and ends its gradient on the same color, so every band is filled flat
        /// even though a two-stop linear shader is used.
        /// </summary>
        static readonly SKColor _bottomStart = _green;
        static readonly SKColor _bottomEnd = _green;
        static readonly SKColor _middleStart = _yellow;
        static readonly SKColor _middleEnd = _yellow;
        static readonly SKColor _topStart = _orange;
        static readonly SKColor _topEnd = _orange;

        private bool showDebugLines = false;

        /// <summary>
        /// isTouched and myId mark the pointer that pressed inside the thumb's grab zone.
        /// currentIsADrag records whether the current press landed there, and isADrag is set for
        /// each Moved event that passes the sensitivity check.
        /// </summary>
        private bool isTouched = false;
        private bool isADrag = false;
        private bool currentIsADrag = false;
        private bool justReleased = false;
        /// <summary>
        /// startVal is the Y of the last accepted move, not the first press, so each drag step is
        /// measured from where the previous one ended.
        /// </summary>
        private float startVal = 0;
        private float startValX = 0;
        /// <summary>
        /// newYPos is the target top edge of the thumb in canvas pixels, written both by touch and
        /// by faderValueChanged. The paint handler clamps it and copies it into faderY.
        /// </summary>
        private float newYPos = 0;
        private float dragSensitivity = 0;
        /// <summary>
        /// dragSlop is the distance from the touch point to the thumb's top at press time. Adding
        /// it back while moving keeps the thumb from jumping so that its top sits under the finger.
        /// </summary>
        private float dragSlop = 0;
        /// <summary>
        /// lastDrag is stamped on local moves, on release and on local updates; faderValueChanged
        /// compares against it to drop non-local values for 100 ms.
        /// </summary>
        private DateTime lastDrag;
        /// <summary>
        /// lastFaderReadoutUpdate and needsReverting let Update raise RevertFaderReadout once, two
        /// seconds after the last readout change.
        /// </summary>
        private DateTime lastFaderReadoutUpdate;
        private bool needsReverting = false;

        /// <summary>
        /// The events start with empty handlers, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event EventHandler<ushort> FaderMoved = (a, b) => { };
        public event EventHandler<String> UpdateFaderReadout = (a, b) => { };
        public event EventHandler RevertFaderReadout = (a, b) => { };
        /// <summary>
        /// Holds the levels most recently passed to Update. Clear builds a fresh one that keeps its
        /// channel and signal type.
        /// </summary>
        MeterUpdateInfo MeterUpdateInfo = new MeterUpdateInfo(EightSeriesSignals._1, ChannelSettingsModel.SignalType.Reusable_asActual);

        public EightSeriesSignals Channel
        {
            get { return MeterUpdateInfo.Channel; }
        }
        /// <summary>
        /// Selects the horizontal bitmaps that have a label row, pushes the horizontal bar down by
        /// 12*scale+1 pixels to make room for it, and gates drawing of the tick bitmap.
        /// </summary>
        public bool DrawNumbers { get; set; } = true;

        /// <summary>
        /// The meter scale is in dB: -50 to +1 (51 dB) when vertical and -50 to 0 (50 dB) when
        /// horizontal. The band boundaries sit at -20 and -12.
        /// </summary>
        const float _meterRMSMax = 1f;
        const float _meterRMSMin = -50f;
        const float _maxGreenRMS = -20f;
        const float _maxYellowRMS = -12f;
        const float _maxOrangeRMS = 0f;
        /// <summary>
        /// The bitmap caches are static, so every Meter16 instance shares one slot per orientation
        /// and numbers mode. An instance whose canvas size differs rebuilds the slot and replaces
        /// what is stored there.
        /// </summary>
        static SKBitmap _meterBackgroundHorz;
        static SKBitmap _meterBackgroundVert;

        static SKBitmap _meterbackgroundHorzHasNumbers;
        static SKBitmap _meterTicksHorz;
        static SKBitmap _meterTicksVert;

        static SKBitmap _meterTicksHorzHasNumbers;

        /// <summary>
        /// These are the pixel positions of the band boundaries, recorded while the background is
        /// built and read by GetPeakIndicatorColor to color the peak bar.
        /// </summary>
        static float _maxGreenPosHorz;
        static float _maxYellowPosHorz;
        static float _maxOrangePosHorz;

        static float _maxGreenPosVert;
        static float _maxYellowPosVert;
        static float _maxOrangePosVert;

        private bool _debugLog = true;
        /// <summary>
        /// Forces the first OnSizeAllocated to rebuild the stack even if its orientation already
        /// matches.
        /// </summary>
        private bool _doInitialSize = true;
        /// <summary>
        /// When this is false, touches are consumed without effect and painting stops right after
        /// the meter and ticks.
        /// </summary>
        private bool _fadersEnabled = true;
        /// <summary>
        /// A value of -1 means no pointer is being tracked.
        /// </summary>
        long myId = -1;
        /// <summary>
        /// scale holds canvas pixels per layout unit; -1 means it will be recomputed on the next
        /// paint. borderScrub is the thumb border thickness and is set equal to scale.
        /// </summary>
        private float scale = -1;
        private float borderScrub = 1;
        /// <summary>
        /// These are the x bounds of the vertical bar in canvas pixels. A negative rightVertX makes
        /// the next paint call setVertX.
        /// </summary>
        private float rightVertX = -1;
        private float leftVertX = -1;
        private float vertXOffset = 0;
        private float totalW = 0;
        /// <summary>
        /// Given in layout units; setVertX multiplies it by scale.
        /// </summary>
        private const float VERTICAL_METER_MAX_WIDTH = 80;

        SKColor gray = SKColors.White.WithAlpha(128);
        SKColor darkGray = SKColors.White.WithAlpha(64);

        public ViewModels.BusesViewModel busesViewModel { get; set; }


        /// <summary>
        /// Both fader bitmaps cover the whole canvas, and ValidateBitmapCache rebuilds them
        /// whenever their size stops matching the canvas.
        /// </summary>
        private SKBitmap FaderBackgroundBitmap = null;
        private SKBitmap FaderThumbBitmap = null;

        /// <summary>
        /// The thumb size in pixels, set by MakeFaderBitmaps. The paint handler shrinks both values
        /// by 2*borderScrub while drawing and restores them at the end.
        /// </summary>
        private float FaderWidth = 0;
        private float FaderWidthOffset = 0;
        private float FaderHeight = 0;

        /// <summary>
        /// faderY is the thumb top as last painted; the press test in MeterView_Touch measures
        /// against it.
        /// </summary>
        private float faderY = 0;

        /// <summary>
        /// faderValue is the gain in dB, kept in 0.5 steps between -40.5 and 16.
        /// </summary>
        public float faderValue = 0;
        /// <summary>
        /// Set by faderValueChanged so that the next paint clamps and draws the thumb even when no
        /// vertical drag is in progress; that paint clears it.
        /// </summary>
        public bool wasFaderValueChanged = false;

        /// <summary>
        /// Both lengths are in layout units and are multiplied by scale when drawn.
        /// </summary>
        const float BIG_TICK_LENGTH = 15f;
        const float SMALL_TICK_LENGTH = 7f;

        int meterWidth;
        float top;
        float meterHeight;

        private SKCanvas canvas;
        private SKImageInfo info;

        /// <summary>
        /// Reads and writes the vertical or the horizontal static field depending on the current
        /// orientation, so building one orientation's background leaves the other's boundaries
        /// alone.
        /// </summary>
        float MaxGreenPos
        {
            get
            {
                return IsVertical ? _maxGreenPosVert : _maxGreenPosHorz;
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

        /// <summary>
        /// Routed by orientation in the same way as MaxGreenPos.
        /// </summary>
        float MaxYellowPos
        {
            get
            {
                return IsVertical ? _maxYellowPosVert : _maxYellowPosHorz;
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

        /// <summary>
        /// Routed by orientation in the same way as MaxGreenPos.
        /// </summary>
        float MaxOrangePos
        {
            get
            {
                return IsVertical ? _maxOrangePosVert : _maxOrangePosHorz;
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

        public Meter16()
        {
            InitializeComponent();
            
            // Bindings declared on MeterStack resolve against this control's own properties.
            MeterStack.BindingContext = this;

            MeterView.PaintSurface += MeterView_PaintSurface;
            // IsVertical is read once here, so the touch handler is attached only if the view
            // counts as vertical at construction. Later orientation changes do not attach or
            // detach it.
            if (IsVertical)
            {
                MeterView.Touch += MeterView_Touch;
            }
        }

        public void SetFaderUsable(bool enabled)
        {
            _fadersEnabled = enabled;
            // Repaints at once so the thumb appears or disappears without waiting for the next
            // meter update.
            MeterView.InvalidateSurface();
        }

        bool IsVertical
        {
            // A square view counts as vertical. Because this reads the current Width and Height,
            // every orientation-dependent member can give a different answer after a resize.
            get { return this.Width <= this.Height; }
        }

        /// <summary>
        /// Turns touches on the vertical fader into thumb positions and gain values. A press starts
        /// a drag only near the thumb, and events from any pointer other than the tracked one are
        /// consumed.
        /// </summary>
        private void MeterView_Touch(object sender, SKTouchEventArgs e)
        {
            // Setting Handled consumes the touch, so a disabled fader swallows input instead of
            // passing it on.
            if (!_fadersEnabled)
            {
                e.Handled = true;
                return;
            }

            // Returns without setting Handled when both the call and its out value are true.
            if ((LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool isLinked)) && isLinked)
            {
                //do nothing. For now. At least ignore interaction
                return;
            }

            // The movement threshold in pixels is the canvas height divided by 226, floored. For
            // example, a height of 452 units at scale 2 gives floor(904/226) = 4, so moves of 4
            // pixels or less are ignored.
            dragSensitivity = (float)Math.Floor((double)MeterView.Height * (double)scale / 226.0);

            float localFaderHeight = FaderHeight;
            // The grab zone reaches one thumb height above and below the thumb. With faderY 100
            // and FaderHeight 50, presses with Y strictly between 50 and 200 start a drag.
            float graceSpace = localFaderHeight;

            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    if (faderY + FaderHeight + graceSpace <= e.Location.Y)
                    {
                        currentIsADrag = false;
                        break;
                    }
                    if (faderY-graceSpace >= e.Location.Y)
                    {
                        currentIsADrag = false;
                        break;
                    }
                    
                    currentIsADrag = true;
                    // startVal and startValX are the reference point for the movement threshold,
                    // and dragSlop keeps the thumb's offset from the finger.
                    startVal = e.Location.Y;
                    startValX = e.Location.X;
                    isTouched = true;
                    myId = e.Id;
                    dragSlop = faderY - e.Location.Y;
                    justReleased = false;
                    MeterView.InvalidateSurface();
                    break;
                case SKTouchAction.Moved:
                    // A move within ±dragSensitivity of startVal is not a drag, and startVal is
                    // not advanced. Small moves therefore add up until they cross the threshold.
                    if (startVal - e.Location.Y <= dragSensitivity && startVal - e.Location.Y >= -dragSensitivity)
                    {
                        isADrag = false;
                        break;
                    }
                    // Moves that follow a press outside the grab zone never drag the thumb.
                    if(!currentIsADrag)
                    {
                        isADrag = false;
                        break;
                    }
                    isADrag = true;
                    startVal = e.Location.Y;
                    break;
                case SKTouchAction.Released:
                    // Only the tracked pointer's release ends the drag. Stamping lastDrag here
                    // makes faderValueChanged drop incoming values for the next 100 ms.
                    if (e.Id == myId)
                    {
                        isADrag = false;
                        currentIsADrag = false;
                        isTouched = false;
                        justReleased = true;
                        startVal = 0;
                        startValX = 0;
                        myId = -1;
                        lastDrag = DateTime.Now;
                    }
                    break;
                default:
                    // Any other action clears the drag flags but keeps myId, so the guard below
                    // still lets that pointer's later events through.
                    isADrag = false;
                    currentIsADrag = false;
                    isTouched = false;
                    startVal = 0;
                    startValX = 0;
                    break;
            }

            // Events from untracked pointers are consumed and change nothing further.
            if (e.Id != myId)
            {
                e.Handled = true;
                return;
            }

            if (isADrag && isTouched)
            {
                // The finger position plus dragSlop gives the new thumb top, clamped to the track
                // between 0 and the canvas height minus the thumb height.
                newYPos = e.Location.Y + this.dragSlop;
                if (newYPos < 0)
                {
                    newYPos = 0;
                }
                if (newYPos > (float)(MeterView.Height) * scale - FaderHeight) 
                {
                    newYPos = (float)(MeterView.Height) * scale - FaderHeight;
                }
                
                // temp is the length of travel. faderScale is 1 with the thumb at the top and 0 at
                // the bottom, and maps onto -40.5..16 dB, a span of 56.5.
                float temp = (float)(MeterView.Height) * scale - FaderHeight;
                float faderScale = (temp - newYPos) / temp;
                float slide = 56.5f;
                faderValue = (faderScale * slide) - 40.5f;

                faderValue *= 2; // gets us to .5 chunks
                faderValue = (float)Math.Round(faderValue);
                faderValue /= 2f; // get us back to 1 chunks

                // The thumb is moved back onto the rounded step. For example, with temp 800 and
                // newYPos 200, faderScale is 0.75, giving 1.875 dB; that rounds to 2.0 dB, which
                // puts the thumb top at 800 - 800*42.5/56.5 ≈ 198.2.
                faderScale = (faderValue + 40.5f) / slide;
                newYPos = temp - (faderScale * temp);

                float MAX_FADER_GAIN = 16f;
                float MIN_FADER_GAIN = -40.5f;
                // The gain is rescaled linearly to 0..16383 and truncated by the ushort cast:
                // -40.5 dB gives 0, 16 dB gives 16383, and 2.0 dB gives 42.5/56.5*16383 ≈ 12323.5,
                // which becomes 12323.
                ushort gainuint = (ushort)((faderValue - MIN_FADER_GAIN) / (MAX_FADER_GAIN - MIN_FADER_GAIN) * 16383f);
                this.FaderMoved(this, gainuint);
                lastDrag = DateTime.Now;
                DoFaderReadoutUpdate();
            }

            // Every handled touch repaints, including a press with no movement, so the thumb
            // follows or redraws at once.
            MeterView.InvalidateSurface();
            e.Handled = true;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Negative sizes carry no layout, so they are skipped and the stack is left as it was.
            if (height < 0 || width < 0)
            {
                return;
            }

            // Resetting scale and rightVertX makes the next paint recompute them for the new
            // canvas.
            scale = -1;
            rightVertX = -1;

            // The stack's children are rebuilt only when its orientation changes, or on the first
            // allocation.
            if (IsVertical == false)
            {
                if (this.MeterStack.Orientation != StackOrientation.Horizontal || _doInitialSize)
                {
                    this.MeterStack.Orientation = StackOrientation.Horizontal;
                    this.MeterStack.Children.Clear();
                    PreFadeLimiterIndicator.HeightRequest = 20;
                    PostFadeLimiterIndicator.HeightRequest = 20;

                    PreFadeLimiterIndicator.WidthRequest = 20;
                    PostFadeLimiterIndicator.WidthRequest = 20;

                    this.MeterStack.Children.Add(MeterView);
                    this.MeterStack.Children.Add(PreFadeLimiterIndicator);
                    this.MeterStack.Children.Add(PostFadeLimiterIndicator);
                }
            }
            else
            {
                if (this.MeterStack.Orientation != StackOrientation.Vertical || _doInitialSize)
                {
                    this.MeterStack.Orientation = StackOrientation.Vertical;

                    this.MeterStack.Children.Clear();

                    // In vertical mode the lamp column is the view width minus 35 when the view is
                    // wider than 35, and otherwise the full width.
                    if (width > 35f)
                    {
                        width -= 35f;
                    }
                    IndCol.Width = width;
                    this.MeterStack.Children.Add(IndGrid);
                    this.MeterStack.Children.Add(this.MeterView);
                }
            }
            _doInitialSize = false;
        }
        /// <summary>
        /// The vertical range reaches +1 dB (51 dB), while the horizontal range stops at 0 dB (50
        /// dB); dBtoPos divides by this value.
        /// </summary>
        float _meterRange => IsVertical ? _meterRMSMax - _meterRMSMin : _maxOrangeRMS - _meterRMSMin;

        void setScale(SKImageInfo info)
        {
            // Canvas pixels per layout unit, never less than 1. For example, a 300-pixel canvas in
            // a 150-unit view gives 2.
            scale = (float)(info.Width / this.Width);
            if (scale < 1f)
            {
                scale = 1f;
            }
            borderScrub = scale;
        }

        void setVertX(SKImageInfo info)
        {
            // Centers a bar at most 80 units wide. For example, with info.Width 400 and scale 2:
            // totalW is 160, the offset is 120, rightVertX is 160-30+120 = 250 and leftVertX is
            // 40+120 = 160, so the bar is 90 pixels wide with tick marks to its right.
            totalW = Math.Min(info.Width, VERTICAL_METER_MAX_WIDTH * scale);
            vertXOffset = (info.Width - totalW) / 2f;
            rightVertX = totalW - BIG_TICK_LENGTH * scale + vertXOffset;
            leftVertX = 20 * scale + vertXOffset;

            if (Device.Idiom == TargetIdiom.Phone)
            {
                if (rightVertX > leftVertX) {
                    // On phones the lamp column is matched to the bar width, converted back to
                    // layout units.
                    IndCol.Width = (rightVertX - leftVertX) / scale;
                }
            }

            LimCol.Width = 20f;
            // The margin converts the pixel offset back to layout units so the lamp grid lines up
            // over the centered bar.
            IndGrid.Margin = new Thickness(vertXOffset / scale, 0, vertXOffset / scale, 0);
        }

        /// <summary>
        /// start and end run along the meter axis. In vertical mode start becomes the rect's bottom
        /// edge, since larger y is lower on screen.
        /// </summary>
        SKRect MakeMeterRect(float start, float end, SKImageInfo info)
        {
            if (IsVertical)
            {
                return new SKRect(leftVertX, end, rightVertX, start);
            }
            else
            {
                return new SKRect(start, DrawNumbers ? 12f * scale + 1f: 0, end, info.Height);
            }
        }

        /// <summary>
        /// Gives the gradient endpoints on the meter axis at the other coordinate 0.
        /// </summary>
        SKPoint MakeMeterPoint(float offset, SKImageInfo info)
        {
            if (IsVertical)
            {
                return new SKPoint(0, offset);
            }
            else
            {
                return new SKPoint(offset, 0f);
            }
        }

        /// <summary>
        /// The getter picks a slot by orientation and DrawNumbers. The setter disposes the bitmap
        /// it replaces, which avoids holding native pixel memory for outdated sizes.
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
                else
                {
                    // A horizontal assignment goes to the numbers slot whenever this first test
                    // fails.
                    if (_meterBackgroundHorz != value && DrawNumbers == false)
                    {
                        _meterBackgroundHorz?.Dispose();
                        _meterBackgroundHorz = value;
                        return;
                    }
                    _meterbackgroundHorzHasNumbers?.Dispose();
                    _meterbackgroundHorzHasNumbers = value;
                }
            }
        }

        /// <summary>
        /// Slots are chosen the same way as for BackgroundBitmap, and a replaced bitmap is disposed
        /// only when a different one is assigned.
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

        float dBtoPos(float dB, SKImageInfo info)
        {
            // Clamps the input to -50..+1 dB and then measures from -50. In vertical mode y is
            // inverted so that louder sits higher. For example, -20 dB on a 510-pixel height gives
            // 510 - 510*30/51 = 210, and on a 500-pixel horizontal width it gives 500*30/50 = 300.
            dB = Math.Min(1, dB);
            dB = Math.Max(_meterRMSMin, dB);

            float db = dB - _meterRMSMin;

            if (IsVertical)
            {
                return info.Height - ((float)info.Height * db) / _meterRange;
            }
            else
            {
                return ((float)info.Width * db) / _meterRange;
            }
        }

        int MeterUpdateValueToPos(byte value, SKImageInfo info)
        {
            // Maps a byte linearly onto the range ending at 0 dB: 255 gives 0 dB and 0 gives
            // -_meterRange, which dBtoPos clamps to -50. Vertically, 128 gives 128/255*51 - 51 ≈
            // -25.4 dB.
            float db = (((float)value / 255f) * _meterRange) - _meterRange;
            int pos = (int)dBtoPos(db, info);
            return pos;
        }

        float GetPeakIndicatorSize(double s)
        {
            // The thickness in pixels is 3 per scale unit when vertical and 6 when horizontal,
            // with the scale floored at 1.
            s = Math.Max(1, s);
            return (float)(IsVertical ? 3f * s : 6f * s);
        }

        SKColor GetPeakIndicatorColor(float pos)
        {
            // Vertical y shrinks as the level rises, so these comparisons are reversed from the
            // horizontal ones. Either way, a position past the -12 dB boundary is orange, one past
            // the -20 dB boundary is yellow, and anything else is green.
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

        void MakeMeterBackgroundBitmap(SKImageInfo info)
        {
            // The bitmap is only as large as the bar. Along the axis its origin matches the canvas
            // origin, since -50 dB maps to x 0 horizontally and +1 dB maps to y 0 vertically.
            SKRect rect = MakeMeterBackgroundRect(info);
            SKBitmap bitmap = new SKBitmap(new SKImageInfo((int)rect.Width, (int)rect.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                float start = dBtoPos(_meterRMSMin, info);
                float end = dBtoPos(_maxGreenRMS, info);

                // Records the band boundary into the current orientation's slot for later peak
                // coloring.
                MaxGreenPos = end;

                {
                    rect = MakeMeterRect(start, end, info);
                    SKColor[] colors = new SKColor[] { _bottomStart, _bottomEnd };
                    using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                    using (SKPaint paint = new SKPaint { Shader = shader })
                    {
                        // MakeMeterRect returns canvas coordinates. Shifting the cross axis to 0
                        // places the band inside the bar-sized bitmap and leaves the axis
                        // coordinates unchanged.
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

                {
                    start = end;
                    end = dBtoPos(_maxYellowRMS, info);
                    MaxYellowPos = end;
                    rect = MakeMeterRect(start, end, info);
                    SKColor[] colors = new SKColor[] { _middleStart, _middleEnd };

                    using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                    using (SKPaint paint = new SKPaint { Shader = shader })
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

                {
                    start = end;
                    end = dBtoPos(_maxOrangeRMS, info);
                    MaxOrangePos = end;
                    rect = MakeMeterRect(start, end, info);
                    SKColor[] colors = new SKColor[] { _topStart, _topEnd };

                    using (SKShader shader = SKShader.CreateLinearGradient(MakeMeterPoint(start, info), MakeMeterPoint(end, info), colors, null, SKShaderTileMode.Clamp))
                    using (SKPaint paint = new SKPaint { Shader = shader })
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
            }
            // Assigned through the property so the previous bitmap in that slot is disposed.
            BackgroundBitmap = bitmap;
        }

        void MakeFaderBitmaps(SKImageInfo info)
        {
            // Old thumb bitmaps are disposed before new ones are built for the current canvas
            // size.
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
            SKBitmap tempBack = new SKBitmap(info);
            using (SKCanvas tempBackCanvas = new SKCanvas(tempBack))
            {
                tempBackCanvas.Clear(SKColors.Transparent);
            }

            FaderBackgroundBitmap = tempBack;

            // Integer arithmetic makes the thumb one eighth of the canvas height, rounded down;
            // for example, 900 gives 1800/16 = 112.
            FaderHeight = 2 * info.Height / 16;
            FaderWidthOffset = 0;

            // The width comes from the meter rect: rightVertX - leftVertX when vertical, or
            // FaderHeight when horizontal.
            SKRect configTest = MakeMeterRect(0, FaderHeight, info);
            FaderWidth = configTest.Width;

            SKBitmap tempThumb = new SKBitmap(info);
            using (SKCanvas tempThumbCanvas = new SKCanvas(tempThumb))
            {
                tempThumbCanvas.Clear(SKColors.Transparent);

                using (SKPaint p = new SKPaint
                {
                    Color = SKColors.White.WithAlpha(128),
                    StrokeWidth = 1
                })
                {
                    SKRect temp = new SKRect(0, 0, FaderWidth, FaderHeight);
                    tempThumbCanvas.DrawRoundRect(new SKRoundRect(temp, 5, 5), p);
                }
            }

            FaderThumbBitmap = tempThumb;
        }

        void MakeMeterTicksBitmap(SKImageInfo info)
        {
            // The tick bitmap is full-canvas and transparent, so the paint handler can draw it at
            // (0,0) over the meter.
            SKBitmap bitmap = new SKBitmap(info);
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);

                float bigLength = BIG_TICK_LENGTH * scale;
                float smallLength = SMALL_TICK_LENGTH * scale;
                float width = 1 * scale;
                // The Micro named label size is in layout units and is scaled to pixels.
                float fontSize = (float)Device.GetNamedSize(NamedSize.Micro, typeof(Label)) * scale;

                using (SKPaint paint = new SKPaint
                {
                    Color = SKColors.LightGray,
                    StrokeWidth = width,
                    TextSize = fontSize
                })
                {
                    //big ticks
                    float[] ticks = new float[] { _meterRMSMin, -40, -30, _maxGreenRMS, _maxYellowRMS, 0 };
                    //medium ticks
                    float[] ticks2 = new float[] { -45, -35, -25, -16, -9, -6, -3 };
                    //labels
                    float[] ticks3 = new float[] { _meterRMSMin, -40, -30, _maxGreenRMS, _maxYellowRMS, -6, 0 };
                    // Vertical ticks start at the bar's right edge and extend outward; horizontal
                    // ticks get a short mark at the top edge and another just above the bar at
                    // 11–12*scale.
                    float start = rightVertX;
                    foreach (var t in ticks)
                    {
                        float dB = dBtoPos(t, info);
                        if (IsVertical)
                        {
                            SKPoint s = new SKPoint(start, dB);
                            SKPoint e = new SKPoint(start + bigLength, dB);
                            canvas.DrawLine(s, e, paint);
                        }
                        else
                        {
                            SKPoint s = new SKPoint(dB, 0);
                            SKPoint e = new SKPoint(dB, 2);
                            canvas.DrawLine(s, e, paint);

                            s = new SKPoint(dB, 11f * scale);
                            e= new SKPoint(dB, 12f * scale);
                            canvas.DrawLine(s, e, paint);
                            float level = 9f * scale;
                            float texttick = dBtoPos(t, info);
                            // Labels are shifted left by 6*scale or 9*scale according to value.
                            // Casting -50 to int leaves it not greater than -50, so the -50 label
                            // starts exactly at its tick, x 0.
                            if ((int)t > -10)
                            {
                                texttick -= 6f * scale;
                            }
                            else if ((int)t > -50)
                            {
                                texttick -= 9f * scale;
                            }
                            canvas.DrawText(t.ToString(), texttick, level, paint);
                        }
                    }

                    // The medium ticks are shorter when vertical; horizontally they also get
                    // labels, placed the same way as the big ones.
                    foreach (var t2 in ticks2)
                    {
                        float mdB = dBtoPos(t2, info);
                        if (IsVertical)
                        {
                            SKPoint s = new SKPoint(start, mdB);
                            SKPoint e = new SKPoint(start + smallLength, mdB);
                            canvas.DrawLine(s, e, paint);
                        }
                        else
                        {
                            SKPoint s = new SKPoint(mdB, 0);
                            SKPoint e = new SKPoint(mdB, 2);
                            canvas.DrawLine(s, e, paint);

                            s = new SKPoint(mdB, 11f * scale);
                            e = new SKPoint(mdB, 12f * scale);
                            canvas.DrawLine(s, e, paint);

                            float level = 9f * scale;
                            float texttick = dBtoPos(t2, info);
                            if ((int)t2 > -10)
                            {
                                texttick -= 6f * scale;
                            }
                            else if ((int)t2 > -50)
                            {
                                texttick -= 9f * scale;
                            }
                            canvas.DrawText(t2.ToString(), texttick, level, paint);
                        }
                    }

                    // Only vertical mode draws this list, as labels to the left of the bar;
                    // horizontal labels were drawn with the tick loops above.
                    foreach (var t3 in ticks3)
                    {
                        if (IsVertical)
                        {
                            float dB = dBtoPos(t3, info);
                            float textWidth = leftVertX - 20f * scale;
                            // The baseline moves down 4*scale so text centers on its tick, and 0
                            // and single-digit values are indented because they are shorter. The
                            // first label, -50, is not moved, so its baseline stays at the bottom
                            // edge and the text stays on the canvas.
                            if ((int)t3 == 0)
                            {
                                dB += 4 * scale;
                                textWidth += 9 * scale;
                            }
                            else if (t3 > -10)
                            {
                                textWidth += 5 * scale;
                                dB += 4 * scale;
                            }
                            else if ((int)t3 != (int)ticks3[0])
                            {
                                dB += 4 * scale;
                            }
                            canvas.DrawText(t3.ToString(), textWidth, dB, paint);
                        }
                    }
                }
            }
            TicksBitmap = bitmap;
        }

        SKRect MakeMeterBackgroundRect(SKImageInfo info)
        {
            // Spans -50 to +1 dB along the axis, which is the size the background bitmap must
            // have.
            return MakeMeterRect(dBtoPos(_meterRMSMin, info), dBtoPos(_meterRMSMax, info), info);
        }

        bool ValidateBitmapCache(SKImageInfo info)
        {
            // Rebuilds each cached bitmap whose size no longer matches and returns false if
            // anything was rebuilt. The paint handler uses that result to decide whether to redraw
            // ticks on platforms other than Android.
            bool bitmapCacheStillValid = true;
            SKRect rect = MakeMeterBackgroundRect(info);
            if (BackgroundBitmap == null || BackgroundBitmap.Width != (int)rect.Width || BackgroundBitmap.Height != (int)rect.Height)
            {
                MakeMeterBackgroundBitmap(info);
                bitmapCacheStillValid = false;
            }
            if (TicksBitmap == null || TicksBitmap.Width != info.Width || TicksBitmap.Height != info.Height)
            {
                MakeMeterTicksBitmap(info);
                bitmapCacheStillValid = false;
            }

            if (FaderBackgroundBitmap == null || FaderBackgroundBitmap.Width != info.Width || FaderBackgroundBitmap.Height != info.Height ||
                FaderThumbBitmap == null || FaderThumbBitmap.Width != info.Width || FaderThumbBitmap.Height != info.Height)
            {
                MakeFaderBitmaps(info);
                bitmapCacheStillValid = false;
            }

            return bitmapCacheStillValid;
        }


        public void faderValueChanged(float value, bool localUpdate)
        {
            // Maps 0..16383 back to -40.5..16 dB in 0.5 steps, the reverse of the touch path. For
            // example, 12323/16383*56.5 - 40.5 ≈ 1.998, which doubles to 3.996, rounds to 4 and
            // gives 2.0 dB.
            float tempScale = 56.5f;
            float faderScale = (value / 16383f) * tempScale;
            faderScale -= 40.5f;
            
            faderScale *= 2; // gets us to .5 chunks
            faderScale = (float)Math.Round(faderScale);
            faderScale /= 2f; // get us back to 1 chunks

            if (localUpdate == false)
            {

                // A non-local value arriving less than 100 ms after a local drag or release is
                // dropped, so it cannot pull the thumb away from where the user just put it.
                double delay = (DateTime.Now - lastDrag).TotalMilliseconds;
                if (delay < 100)
                {
                    //discard. ignore, return.
                    return;
                }
            }
            else
            {
                lastDrag = DateTime.Now;
            }
            // faderValue is updated even when the thumb position turns out unchanged below.
            justReleased = false;

            faderValue = faderScale;

            // The same travel length and mapping as the touch path. A repaint and readout update
            // happen only when the computed top edge differs from newYPos.
            float calc = (float)(MeterView.Height) * scale - FaderHeight;
                                                                       
            float faderLocation = ((faderScale + 40.5f) / tempScale);

            float updatedYPos = calc - (faderLocation * calc);
            if (updatedYPos != newYPos)
            {
                newYPos = updatedYPos;
                wasFaderValueChanged = true;
                MeterView.InvalidateSurface();
                DoFaderReadoutUpdate();
            }
        }

        void DoFaderReadoutUpdate()
        {
            // Only the bottom step shows "-Inf": -40.5 dB is at or below -40.1, while the next
            // step, -40.0, is above it. Other values are right-aligned to width 5 with one
            // decimal, so 2 becomes "  2.0".
            String temp = "-Inf";
            if (faderValue > -40.1f)
            {
                temp = String.Format("{0,5:F1}", faderValue);
            }

            UpdateFaderReadout(this, temp);
            // Arms the two-second revert that Update checks.
            needsReverting = true;
            lastFaderReadoutUpdate = DateTime.Now;
        }

        private void MeterView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // Paints one frame: scale and the vertical bounds first, then the cache check,
            // background, black cover, peak bar, ticks and finally the fader thumb.
            info = e.Info;
            meterWidth = info.Width;

            if (scale < 0)
            {
                setScale(info);
            }
            if (rightVertX < 0)
            {
                setVertX(info);
            }
            
            var surface = e.Surface;
            canvas = surface.Canvas;
            bool bitmapCacheStillValid = ValidateBitmapCache(info);

            SKRect rect = MakeMeterBackgroundRect(info);

            // The bitmap is drawn into the background rect at canvas positions, which works
            // because its axis origin matches the canvas.
            e.Surface.Canvas.DrawBitmap(BackgroundBitmap, rect);

            //cover it all up
            float start = MeterUpdateValueToPos(MeterUpdateInfo.RMS, info);

            // top is the 0 dB position. The black rect from the RMS position to there hides the
            // colored bar above the current level.
            top = MeterUpdateValueToPos(255, info);
            meterHeight = top - start;

            rect = MakeMeterRect(start, top, info);
            using (SKPaint paint = new SKPaint { Color = SKColors.Black })
            {
                e.Surface.Canvas.DrawRect(rect, paint);
            }

            // The peak bar uses the Peak byte. In vertical mode its position moves down by the
            // thickness, so the bar sits just below the peak level; horizontally it ends at the
            // peak. The color is chosen from the shifted position.
            start = MeterUpdateValueToPos(MeterUpdateInfo.Peak, info);
            float peakIndicatorSize = GetPeakIndicatorSize((float)info.Width / this.Width);
            if (IsVertical)
            {
                start += peakIndicatorSize;
            }
            rect = MakeMeterRect(start - peakIndicatorSize, start, info);
            using (SKPaint paint = new SKPaint { Color = GetPeakIndicatorColor(start) })
            {
                canvas.DrawRect(rect, paint);
            }

            // On Android the ticks are drawn every frame; elsewhere only in a frame where a cached
            // bitmap was just rebuilt.
            if (DrawNumbers && (Xamarin.Forms.Device.RuntimePlatform == "Android" || bitmapCacheStillValid == false))
            {
                canvas.DrawBitmap(TicksBitmap, new SKPoint(0, 0));
            }

            if (!_fadersEnabled)
            {
                return;
            }

            
            //draw fader
            bool isLinked = LinkedStateManager.Instance.IsLinked_unknown(Channel, out bool known) && known;
            // When the link check is true, the thumb fill drops to half saturation and the border
            // turns gray.
            SKColor colorFader = _yellow;
            SKColor colorBorder = SKColors.White;
            if (isLinked)
            {
                colorFader.ToHsl(out float h, out float s, out float l);
                colorFader = SKColor.FromHsl(h, s / 2, l);
                colorBorder = SKColors.Gray;
            }

            // The thumb is shrunk by the border on both sides while drawing and restored at the
            // end of the method. The two steps must stay paired, or the size drifts every frame.
            FaderWidth -= borderScrub * 2;
            FaderHeight -= borderScrub * 2;

            // FaderWidthOffset is set to 0 by MakeFaderBitmaps, so in practice the thumb's left
            // edge is leftVertX.
            float faderX = leftVertX - (float)(Math.Ceiling(FaderWidthOffset / 2));

            SKPaint borderPaint = new SKPaint { Color = colorBorder, StrokeWidth = borderScrub * 2f, Style = SKPaintStyle.Stroke };

            // During a vertical drag, or after faderValueChanged, the top is clamped to at least
            // 2*borderScrub so the rounded border stays visible, and to at most the canvas height
            // minus the thumb.
            if ((isADrag && isTouched && IsVertical) || (wasFaderValueChanged))
            {
                if (newYPos < borderScrub * 2f)
                {
                    newYPos = borderScrub * 2f;
                }
                else if (newYPos > (float)(MeterView.Height) * scale - FaderHeight)
                {
                    newYPos = (float)(MeterView.Height) * scale - FaderHeight;
                }
                if (wasFaderValueChanged)
                {
                    wasFaderValueChanged = false;
                }
                faderY = newYPos;

                using (SKPaint c = new SKPaint { Color = colorFader, StrokeWidth = 1 })
                {

                    // The fill is inset by two border widths on the left. The border rect extends
                    // one width beyond the fill above, below and to the right.
                    SKRect temp4 = new SKRect(faderX + borderScrub + borderScrub, faderY, faderX + FaderWidth, faderY + FaderHeight);
                    SKRect border = new SKRect(faderX + borderScrub, faderY - borderScrub, faderX + FaderWidth + borderScrub, faderY + FaderHeight + borderScrub);
                    canvas.DrawRect(temp4, c);
                    canvas.DrawRoundRect(new SKRoundRect(border, 5, 5), borderPaint);
                }
            }
            else
            {
                // Without a drag or a pending change, the thumb is redrawn at its last position
                // only in vertical mode, so horizontal meters show it only in the frame after a
                // faderValueChanged.
                faderY = newYPos;

                if (IsVertical)
                {
                    using (SKPaint c = new SKPaint { Color = colorFader, StrokeWidth = 1 })
                    {
                        SKRect temp4 = new SKRect(faderX + borderScrub + borderScrub, faderY, faderX + FaderWidth, faderY + FaderHeight);
                        SKRect border = new SKRect(faderX + borderScrub, faderY - borderScrub, faderX + FaderWidth + borderScrub, faderY + FaderHeight + borderScrub);
                        canvas.DrawRect(temp4, c);
                        canvas.DrawRoundRect(new SKRoundRect(border, 5, 5), borderPaint);
                    }
                }
            }

            // Restores the thumb size that was reduced before drawing.
            borderPaint.Dispose();
            FaderWidth += borderScrub * 2;
            FaderHeight += borderScrub * 2;
        }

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

        /// <summary>
        /// By default the pre-fade lamp flag is false and the post-fade flag is true.
        /// </summary>
        public static readonly BindableProperty HasPreFadeLimiterIndicatorProperty = BindableProperty.Create(nameof(HasPreFadeLimiterIndicator), typeof(bool), typeof(Meter), false, BindingMode.OneWay);
        public static readonly BindableProperty HasPostFadeLimiterIndicatorProperty = BindableProperty.Create(nameof(HasPostFadeLimiterIndicator), typeof(bool), typeof(Meter), true, BindingMode.OneWay);

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        public void Clear()
        {
            // Resets the levels but keeps the channel and signal type, then goes through Update so
            // the lamps and the readout revert are handled the same way.
            MeterUpdateInfo = new MeterUpdateInfo(MeterUpdateInfo.Channel, MeterUpdateInfo.SignalType);
            Update(MeterUpdateInfo);
        }

        public void Update(MeterUpdateInfo info)
        {
            MeterUpdateInfo = info;

            // needsReverting makes the revert fire once per readout change, not on every update
            // after the two seconds.
            if (lastFaderReadoutUpdate.AddMilliseconds(2000).CompareTo(DateTime.Now) < 0 && needsReverting)
            {
                //2 seconds since last fader change. Go ahead and revert to local value
                needsReverting = false;
                RevertFaderReadout(this, null);
            }

            MeterView.InvalidateSurface();

            // Clipping turns both lamps orange and skips the limiter checks.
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
                // The pre-fade lamp uses its own fixed RGB color rather than _yellow.
                PreFadeLimiterIndicator.Color = Color.FromRgb(254, 242, 102);
            }
            else
            {
                PreFadeLimiterIndicator.Color = Color.Black;
            }
        }
    }
}
