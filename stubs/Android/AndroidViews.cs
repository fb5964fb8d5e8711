// Stand-in for Android.Views and Android.Widget of Mono.Android: the view classes the head's renderers
// derive from, touch events and the gesture detector (never fed here), and Toast (prints `toast: <text>`).
using System;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms.Platform.Android.StandIn;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Height { get; internal set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }

        public virtual bool CallOnClick() => false;
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        protected virtual void DispatchDraw(Canvas canvas) { }

        internal void Draw(Canvas canvas) => DispatchDraw(canvas);

        public class LongClickEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(MotionEvent e) { Event = e; }
            public MotionEvent Event { get; }
        }

        public class GenericMotionEventArgs : EventArgs
        {
            public GenericMotionEventArgs(MotionEvent e) { Event = e; }
            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        ButtonPress = 11,
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, long eventTime) { Action = action; EventTime = eventTime; }

        public MotionEventActions Action { get; }
        public long EventTime { get; }
    }

    public class GestureDetector : Java.Lang.Object
    {
        /// <summary>
        /// This always returns false in this stub, so no listener callback ever fires, unlike
        /// Android, which detects gestures from the events fed in.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent ev) => false;

        public class SimpleOnGestureListener : Java.Lang.Object
        {
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnDoubleTap(MotionEvent e) => false;
            public virtual bool OnDoubleTapEvent(MotionEvent e) => false;
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapConfirmed(MotionEvent e) => false;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }

        public int Lines { get; private set; }

        public virtual void SetSingleLine(bool singleLine) { if (singleLine) Lines = 1; }
        public virtual void SetLines(int lines) { Lines = lines; }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) { this.text = text; }

        /// <summary>
        /// In this stub the context and the duration are ignored, and Show prints the text instead
        /// of displaying it as Android does.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public virtual void Show() => Emulator.Print("toast: " + text);
    }
}
