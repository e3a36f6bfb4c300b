/*
 * Shows scene, take number and notes fields for the current and next take, plus a timecode label,
 * a record-time label and a power indicator. Setting ViewModel binds each field two-way to
 * CurrentTake or NextTake and enables it from the matching editable flag. When a field gains
 * focus, OnFocused stores its text in _PreeditText. When it loses focus, its handler compares the
 * text with that snapshot, writes any change to the take and raises TakeParameterUpdated with the
 * take's handle and the changed parameter. The timecode and record-time setters queue their label
 * updates on the main thread.
 */
using System;
using Xamarin.Forms;
using SuperWingman.Graphics;
using SuperWingman.ViewModels;
using SuperWingman.Models.TakeListModel;
using SuperWingman.Models;

namespace SuperWingman.Views.MetaDataBar
{
    public partial class InfoBar : ContentView, ITimecodeSink
    {
        /// <summary>
        /// Holds the text that the last focused field had when it gained focus. All six fields
        /// share it, so each comparison assumes the field losing focus is the one that set it.
        /// </summary>
        private string _PreeditText = String.Empty;
        MetaDataBarViewModel _MetaDataBarViewModel;
        PowerViewModel _batteryViewModel;

        public InfoBar()
        {
            InitializeComponent();


            // Every field gets a Focused handler that takes the snapshot and an Unfocused handler
            // that compares against it and commits the change.
            CurrentTakeDisplay.SceneFieldProp.Unfocused += OnCurrentSceneUnfocused;
            CurrentTakeDisplay.SceneFieldProp.Focused += OnFocused;
            CurrentTakeDisplay.NotesFieldProp.Unfocused += OnCurrentNotesUnfocused;
            CurrentTakeDisplay.NotesFieldProp.Focused += OnFocused;
            CurrentTakeDisplay.TakeFieldProp.Unfocused += OnCurrentTakeUnfocused;
            CurrentTakeDisplay.TakeFieldProp.Focused += OnFocused;

            NextTakeDisplay.SceneFieldProp.Unfocused += OnNextSceneUnfocused;
            NextTakeDisplay.SceneFieldProp.Focused += OnFocused;
            NextTakeDisplay.NotesFieldProp.Unfocused += OnNextNotesUnfocused;
            NextTakeDisplay.NotesFieldProp.Focused += OnFocused;
            NextTakeDisplay.TakeFieldProp.Unfocused += OnNextTakeUnfocused;
            NextTakeDisplay.TakeFieldProp.Focused += OnFocused;
            ((InputView)NextTakeDisplay.NotesFieldProp).MaxLength = 149;


            // Derives the font size from the label width. For example, width 220 gives 220/11*1.65
            // = 33 with Menlo and 40 otherwise. Height 40 caps both at 32.
            TimeCodeLabel.SizeChanged += (object sender, EventArgs e) =>
                {
                    int multiplier = TimeCodeLabel.FontFamily == "Menlo" ? (int)((TimeCodeLabel.Width / 11) * 1.65) : (int)((TimeCodeLabel.Width / 11) * 2);
                    if (multiplier > (TimeCodeLabel.Height * 0.8)) multiplier = (int)(TimeCodeLabel.Height * 0.8);

                    // The size is changed only when the new value differs from the current one by
                    // more than one point.
                    if (Math.Abs(TimeCodeLabel.FontSize - multiplier) > 1)
                    {
                        TimeCodeLabel.FontSize = multiplier;
                    }

                };
            
        }


        public MetaDataBarViewModel ViewModel
        {
            get => _MetaDataBarViewModel;
            set
            {
                if (_MetaDataBarViewModel != null)
                {
                    _MetaDataBarViewModel = null;
                }
                _MetaDataBarViewModel = value;
                // The binding context is set before the bindings below, because their paths are
                // resolved against it, for example "CurrentTake.SceneName".
                this.BindingContext = _MetaDataBarViewModel;


                // Two-way text bindings push typing into the take. The unfocus handlers still
                // assign the text again and raise the change event.
                CurrentTakeDisplay.SceneFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.CurrentTake)}.{nameof (Take.SceneName)}", BindingMode.TwoWay);
                CurrentTakeDisplay.TakeFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.CurrentTake)}.{nameof (Take.TakeNumber)}", BindingMode.TwoWay);
                CurrentTakeDisplay.NotesFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.CurrentTake)}.{nameof (Take.Notes)}", BindingMode.TwoWay);

                // One-way IsEnabled bindings let the view model lock the current-take fields
                // through CurrentTakeEditable.
                CurrentTakeDisplay.SceneFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.CurrentTakeEditable)}");
                CurrentTakeDisplay.TakeFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.CurrentTakeEditable)}");
                CurrentTakeDisplay.NotesFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.CurrentTakeEditable)}");

                NextTakeDisplay.SceneFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.NextTake)}.{nameof (Take.SceneName)}", BindingMode.TwoWay);
                NextTakeDisplay.TakeFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.NextTake)}.{nameof (Take.TakeNumber)}", BindingMode.TwoWay);
                NextTakeDisplay.NotesFieldProp.SetBinding(Entry.TextProperty, $"{nameof(MetaDataBarViewModel.NextTake)}.{nameof (Take.Notes)}", BindingMode.TwoWay);

                NextTakeDisplay.SceneFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.NextTakeEditable)}");
                NextTakeDisplay.TakeFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.NextTakeEditable)}");
                NextTakeDisplay.NotesFieldProp.SetBinding(Entry.IsEnabledProperty, $"{nameof(MetaDataBarViewModel.NextTakeEditable)}");

            }
        }


        public PowerViewModel BatteryViewModel 
        {
            get => _batteryViewModel;
            set
            {
                if (_batteryViewModel != null)
                {
                    _batteryViewModel = null;
                }
                _batteryViewModel = value;
                // Hands the power view model on to the PowerIndicator child view.
                this.PowerIndicator.ViewModel = _batteryViewModel;
            }

        }


        /// <summary>
        /// Only the three next-take fields are unfocused. The current-take fields keep their focus
        /// state.
        /// </summary>
        public void UnfocusEditors()
        {
            NextTakeDisplay.NotesFieldProp.Unfocus();
            NextTakeDisplay.SceneFieldProp.Unfocus();
            NextTakeDisplay.TakeFieldProp.Unfocus();
        }


        public string TimecodeTime
        {
            get => TimeCodeLabel.Text;
            set
            {
                // The label update is queued, so a get right after a set can still return the old
                // text until the main thread runs it.
                Device.BeginInvokeOnMainThread(() => TimeCodeLabel.Text = value);
            }
        }

        public string FileTime
        {
            get => RecordTimeLabel.Text;
            set
            {
                Device.BeginInvokeOnMainThread(() => RecordTimeLabel.Text = value);
            }
        }

        /// <summary>
        /// Both Editor and Entry are snapshotted, but the unfocus handlers below act only when the
        /// sender is an Entry.
        /// </summary>
        void OnFocused(object sender, FocusEventArgs e)
        {
            if (sender is Editor editor)
            {
                _PreeditText = editor.Text;
                return;
            }

            if (sender is Entry entry)
            {
                _PreeditText = entry.Text;
                return;
            }
        }

        /// <summary>
        /// The event arguments carry the take's handle and a TakeParameters value naming which
        /// field changed.
        /// </summary>
        public event EventHandler<TakeParameterChangeArgs> TakeParameterUpdated;

        public void OnCurrentSceneUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // Comparing with the snapshot means that focusing a field and leaving it unchanged
                // raises no event. If CurrentTake is null, nothing is written or raised.
                if (entry.Text != _PreeditText)
                {
                    if (_MetaDataBarViewModel.CurrentTake != null)
                    {
                        _MetaDataBarViewModel.CurrentTake.SceneName = entry.Text;
                        TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.CurrentTake.TakeHandle, TakeParameters.SceneName));
                    }
                }
            }
        }

        public void OnNextSceneUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // Same as the current-scene handler, but aimed at NextTake.
                if (entry.Text != _PreeditText)
                {
                    if (_MetaDataBarViewModel.NextTake != null)
                    {
                        _MetaDataBarViewModel.NextTake.SceneName = entry.Text;
                        TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.NextTake.TakeHandle, TakeParameters.SceneName));
                    }
                }
            }
        }

        public void OnCurrentTakeUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // Text that is not an integer is left as typed and raises no event.
                if (Int32.TryParse(entry.Text, out Int32 result))
            {
                // The number is normalised to at least two digits before the comparison: "7"
                // becomes "07" and "123" stays "123". If the snapshot was "07" and the user types
                // "7", the normalised text equals the snapshot, so no event is raised.
                entry.Text = result.ToString("D2");
                    if (entry.Text != _PreeditText)
                    {
                        if (_MetaDataBarViewModel.CurrentTake != null)
                        {
                            _MetaDataBarViewModel.CurrentTake.TakeNumber = entry.Text;
                            TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.CurrentTake.TakeHandle, TakeParameters.TakeNumber));
                        }
                    }
                }
            }

        }

        public void OnNextTakeUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // Same parsing and padding as OnCurrentTakeUnfocused, but written to NextTake.
                if (Int32.TryParse(entry.Text, out Int32 result))
            {
                    entry.Text = result.ToString("D2");
                    if (entry.Text != _PreeditText)
                    {
                        if (_MetaDataBarViewModel.NextTake != null)
                        {
                            _MetaDataBarViewModel.NextTake.TakeNumber = entry.Text;
                            TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.NextTake.TakeHandle, TakeParameters.TakeNumber));
                }
            }
                }
            }
        }

        /// <summary>
        /// Copies the next-take notes into NextTake and raises a Notes change every time, without
        /// comparing against the focus snapshot.
        /// </summary>
        void OnNextNotesUpdated(object sender, EventArgs e)
        {
            _MetaDataBarViewModel.NextTake.Notes = NextTakeDisplay.NotesFieldProp.Text;
            TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.NextTake.TakeHandle, TakeParameters.Notes));
        }

        public void OnCurrentNotesUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // A notes change on the current take is committed only if the text differs from
                // the snapshot and CurrentTake exists.
                if (entry.Text != _PreeditText) 
                {
                    if (_MetaDataBarViewModel.CurrentTake != null)
                    {
                        _MetaDataBarViewModel.CurrentTake.Notes = entry.Text;
                        TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.CurrentTake.TakeHandle, TakeParameters.Notes));
                    }
                }
            }
        }

        public void OnNextNotesUnfocused(object sender, FocusEventArgs args)
        {
            if (sender is Entry entry)
            {
                // A change is committed only when NextTake exists and its Notes value is non-null.
                // If either is null, the edit raises no event.
                if (entry.Text != _PreeditText && _MetaDataBarViewModel.NextTake?.Notes != null) 
                {
                    _MetaDataBarViewModel.NextTake.Notes = entry.Text;
                    TakeParameterUpdated(this, new TakeParameterChangeArgs(_MetaDataBarViewModel.NextTake.TakeHandle, TakeParameters.Notes));
                }
            }
        }
    }   
}
