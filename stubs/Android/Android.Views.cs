// Stand-in for Mono.Android: Android.Views (View, ViewGroup, Window, KeyEvent, MotionEvent) and
// Android.Views.InputMethods (InputMethodManager, ImeAction). Views keep their focus in their
// activity's window, are attached to and detached from the window with their parent, and carry
// the background and padding set on them.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400 }

    public enum Keycode { Unknown = 0, Back = 4, Enter = 66, Del = 67 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(Keycode keyCode) { KeyCode = keyCode; }
        public Keycode KeyCode { get; }
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }

    public class Window : Java.Lang.Object
    {
        sealed class Token : IBinder { }

        internal Window(Activity activity)
        {
            Activity = activity;
            WindowToken = new Token();
            DecorView = new ViewGroup(activity);
            DecorView.Window = this;
            DecorView.DispatchAttachedToWindow();
        }

        internal Activity Activity { get; }
        internal IBinder WindowToken { get; }
        public WindowManagerFlags Flags { get; private set; }
        /// <summary>The window's root view.</summary>
        public View DecorView { get; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public ViewGroup Parent { get; internal set; }
        internal Window Window { get; set; }
        public Drawable Background { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public bool VerticalScrollBarEnabled { get; set; } = true;
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool IsAttachedToWindow { get; private set; }
        public bool Focusable { get; set; }

        /// <summary>The token of the window this view is attached to, or null.</summary>
        public IBinder WindowToken => IsAttachedToWindow ? FindWindow()?.WindowToken : null;

        Window FindWindow() => Window ?? Parent?.FindWindow();

        public void SetBackground(Drawable background) => Background = background;
        public virtual void SetBackgroundColor(Android.Graphics.Color color) => Background = new ColorDrawable(color);

        public virtual void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public bool IsFocused => (Context as Activity)?.CurrentFocus == this;

        /// <summary>
        /// Only Focusable, attachment and an Activity context are checked in this stub; Android
        /// also refuses invisible or disabled views, and a ViewGroup there hands focus to a
        /// focusable descendant.
        /// </summary>
        public bool RequestFocus()
        {
            if (!Focusable || !IsAttachedToWindow || !(Context is Activity activity))
                return false;
            activity.SetFocus(this);
            return true;
        }

        public virtual void ClearFocus()
        {
            if (IsFocused)
                ((Activity)Context).SetFocus(null);
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        internal void FocusChanged(bool hasFocus)
        {
            if (hasFocus)
                InputMethods.InputMethodManager.Instance.ShowFor(this);
            FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));
        }

        /// <summary>
        /// Touches are never handled or passed to children in this stub, unlike Android, which
        /// dispatches them down to the touched view and its OnTouchEvent.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e) => false;

        internal virtual void DispatchAttachedToWindow()
        {
            if (IsAttachedToWindow)
                return;
            IsAttachedToWindow = true;
            OnAttachedToWindow();
        }

        internal virtual void DispatchDetachedFromWindow()
        {
            if (!IsAttachedToWindow)
                return;
            ClearFocus();
            OnDetachedFromWindow();
            IsAttachedToWindow = false;
        }

        protected virtual void OnAttachedToWindow() { }
        protected virtual void OnDetachedFromWindow() { }
    }

    public class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) => _children[index];

        public void AddView(View child)
        {
            // A child that already has a parent is moved here, whereas Android's AddView throws
            // IllegalStateException for it.
            child.Parent?.RemoveView(child);
            _children.Add(child);
            child.Parent = this;
            if (IsAttachedToWindow)
                child.DispatchAttachedToWindow();
        }

        public void RemoveView(View child)
        {
            if (!_children.Remove(child))
                return;
            child.DispatchDetachedFromWindow();
            child.Parent = null;
        }

        public override void ClearFocus()
        {
            if (Context is Activity activity && activity.CurrentFocus is View focused && IsAncestorOf(focused))
                focused.ClearFocus();
            base.ClearFocus();
        }

        bool IsAncestorOf(View view)
        {
            for (var p = view.Parent; p != null; p = p.Parent)
                if (p == this)
                    return true;
            return false;
        }

        internal override void DispatchAttachedToWindow()
        {
            base.DispatchAttachedToWindow();
            foreach (var child in _children.ToArray())
                child.DispatchAttachedToWindow();
        }

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var child in _children.ToArray())
                child.DispatchDetachedFromWindow();
            base.DispatchDetachedFromWindow();
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        ImeNull = 0, Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6, Previous = 7,
        ImeMaskAction = 255,
    }

    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    /// <summary>The on-screen keyboard: it shows for the text view that takes focus.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();

        /// <summary>The view the keyboard is shown for, or null when it is hidden.</summary>
        public View ServedView { get; private set; }
        public bool IsAcceptingText => ServedView != null;

        internal void ShowFor(View view)
        {
            if (view is Android.Widget.EditText)
                ServedView = view;
        }

        /// <summary>
        /// The flags are ignored in this stub; on Android, ImplicitOnly leaves up a keyboard that
        /// was shown explicitly, and NotAlways leaves up one that was shown forced.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (windowToken == null || ServedView == null || ServedView.WindowToken != windowToken)
                return false;
            ServedView = null;
            return true;
        }
    }
}
