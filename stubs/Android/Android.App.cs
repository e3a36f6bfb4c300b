// Stand-in for Mono.Android: Android.App (Activity and its lifecycle, Application, AlertDialog).
// The Emulator (the system) drives the lifecycle; AlertDialog shows by printing its title, message
// and buttons, and a pressed button dismisses it and runs its handler on the main thread.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    /// <summary>The app's process-wide context.</summary>
    public class Application : Context
    {
        /// <summary>The application context of the running app.</summary>
        public static Context Context => Emulator.ApplicationContext;
    }

    public class Activity : Context
    {
        View _focus;

        internal ActivityAttribute Attribute { get; private set; }
        public Intent Intent { get; private set; }
        public Window Window { get; private set; }
        public bool IsFinishing { get; private set; }
        internal bool IsStarted { get; private set; }
        internal bool IsResumed { get; private set; }
        internal bool IsDestroyed { get; private set; }

        internal void Attach(Intent intent, ActivityAttribute attribute)
        {
            Intent = intent;
            Attribute = attribute;
            Window = new Window(this);
        }

        public ScreenOrientation RequestedOrientation
        {
            get => _orientation;
            set
            {
                _orientation = value;
                if (value == ScreenOrientation.SensorLandscape || value == ScreenOrientation.Landscape)
                    Emulator.TurnScreen(true);
                else if (value == ScreenOrientation.SensorPortrait || value == ScreenOrientation.Portrait)
                    Emulator.TurnScreen(false);
            }
        }
        ScreenOrientation _orientation = ScreenOrientation.Unspecified;

        /// <summary>The view that has focus in this activity's window, or null.</summary>
        public View CurrentFocus => _focus;

        internal void SetFocus(View view)
        {
            var old = _focus;
            if (old == view)
                return;
            _focus = view;
            old?.FocusChanged(false);
            view?.FocusChanged(true);
        }

        /// <summary>
        /// OnCreate always gets a null bundle in this stub, unlike Android, which passes the saved
        /// state when an activity is recreated.
        /// </summary>
        internal void PerformCreate() { Log("onCreate"); OnCreate(null); }
        internal void PerformStart() { Log("onStart"); IsStarted = true; OnStart(); }
        internal void PerformRestart() { Log("onRestart"); OnRestart(); PerformStart(); }
        internal void PerformResume() { Log("onResume"); IsResumed = true; OnResume(); }
        internal void PerformPause() { Log("onPause"); IsResumed = false; OnPause(); }
        internal void PerformStop() { Log("onStop"); IsStarted = false; OnStop(); }
        internal void PerformDestroy() { Log("onDestroy"); IsDestroyed = true; OnDestroy(); }

        void Log(string what) => Emulator.Print($"ActivityManager: {GetType().Name}.{what}");

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }

        public virtual void OnBackPressed() => Finish();

        public virtual void Finish()
        {
            IsFinishing = true;
            Emulator.Finish(this);
        }

        public void FinishAndRemoveTask()
        {
            foreach (var activity in Emulator.Activities)
                activity.Finish();
        }

        public bool ShouldShowRequestPermissionRationale(string permission) => Emulator.ShouldShowRationale(permission);

        public void RequestPermissions(string[] permissions, int requestCode) =>
            Emulator.RequestPermissions(this, permissions, requestCode);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
    }

    public class Dialog : Java.Lang.Object
    {
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;

        public virtual void Show()
        {
            if (!Emulator.Looper.IsCurrentThread)
                throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.prepare()");
            IsShowing = true;
            OnShown();
        }

        public virtual void Dismiss()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            Emulator.DialogDismissed(this as AlertDialog);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler DismissEvent;

        /// <summary>Back or a touch outside a cancelable dialog: it goes away, no button runs.</summary>
        public void Cancel() => Dismiss();

        public void SetCancelable(bool flag) => Cancelable = flag;

        internal virtual void OnShown() { }
    }

    public class AlertDialog : Dialog
    {
        public sealed class Button
        {
            internal Button(string text, EventHandler<DialogClickEventArgs> handler, int which)
            {
                Text = text;
                Handler = handler;
                Which = which;
            }
            public string Text { get; }
            internal EventHandler<DialogClickEventArgs> Handler { get; }
            internal int Which { get; }
        }

        readonly List<Button> _buttons = new List<Button>();
        public string Title { get; private set; }
        public string Message { get; private set; }
        public IReadOnlyList<Button> Buttons => _buttons;
        public Context Context { get; private set; }

        internal override void OnShown() => Emulator.DialogShown(this);

        /// <summary>A button is pressed: the dialog goes away and the button's handler runs, on the main thread.</summary>
        internal void Press(Button button)
        {
            Emulator.Looper.Post(() =>
            {
                if (!IsShowing)
                    return;
                Emulator.Print("dialog: pressed [" + button.Text + "]");
                button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
                Dismiss();
            });
        }

        public class Builder
        {
            readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Context context) { _dialog.Context = context; }

            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.SetCancelable(cancelable); return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(text, handler, -1);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(text, handler, -2);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(text, handler, -3);

            /// <summary>A list to pick from; each item is pressed like a button, its handler gets the item's index.</summary>
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                for (int i = 0; i < items.Length; i++)
                    Add(items[i], handler, i);
                return this;
            }

            Builder Add(string text, EventHandler<DialogClickEventArgs> handler, int which)
            {
                _dialog._buttons.RemoveAll(b => b.Which == which);
                _dialog._buttons.Add(new Button(text, handler, which));
                // Android lays the buttons out as neutral, negative, positive.
                _dialog._buttons.Sort((a, b) => a.Which.CompareTo(b.Which));
                return this;
            }

            /// <summary>
            /// Every call returns the one dialog this builder filled, unlike Android, where
            /// create() builds a new AlertDialog each time; Show below likewise shows that same
            /// instance.
            /// </summary>
            public AlertDialog Create() => _dialog;

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }
}
