/*
 * Renders a StackLayoutLongPress on Android and adds touch feedback. A touch down or release drops
 * the element to half opacity and fades it back to full, and a cancel restores full opacity at
 * once. A timeout from the timer built in the constructor calls the element's triggerEvent with
 * its IdToSend. The Pressed flag is cleared on each touch down and set by the first timeout, so
 * that call happens once per touch. Every handler works through the cached element field, which
 * OnElementChanged keeps current.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Debug = System.Diagnostics.Debug;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(pribeRo.StackLayoutLongPress), typeof(pribeRo.Droid.StackLayoutCustomRenderer))]
namespace pribeRo.Droid
{
    class StackLayoutCustomRenderer : VisualElementRenderer<StackLayout>
    {
        private readonly FancyGestureListener _listener;
        private readonly GestureDetector _detector;
        StackLayoutLongPress element;
        /// <summary>
        /// Created once per renderer, and its OnTimeOut event is the only path in this class to the
        /// long press handler.
        /// </summary>
        MyTimmer timmer;
        long time;
        private volatile bool pressed;

        /// <summary>
        /// _locker makes the timeout handler's check-and-set one step, while _lock guards each
        /// single read or write of pressed. The property lock alone would let two timeouts both
        /// read false before either sets it.
        /// </summary>
        object _locker=new object();
        object _lock = new object();

        public bool Pressed { get { lock (_lock) { return pressed; } }  set { lock (_lock) { pressed = value; } } }


        event EventHandler MyOnLongPress;

        public StackLayoutCustomRenderer(Android.Content.Context context):base(context)
        {
            timmer = new MyTimmer(700);
            timmer.OnTimeOut += Timmer_OnTimeOut;
            Pressed = false;

        }

        private void Timmer_OnTimeOut(object sender, EventArgs e)
        {
            // The lock together with the Pressed check lets only one timeout raise the long press;
            // later timeouts return until the next touch down clears Pressed.
            lock (_locker)
            {
                if (Pressed)
                {
                    return;
                }
                // Opacity is reset to full before the element's event is raised, so the dim from
                // the touch down does not linger.
                Pressed = true;
                    if (element != null)
                        element.Opacity = 1f;
                    StackLayoutCustomRenderer_LongClick(null, null);
                

            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);

            // The cached reference follows the new element, and is dropped when the element is
            // detached so the handlers stop touching it. It stays null for a plain StackLayout,
            // and every handler checks for null before using it.
            element = e.NewElement as StackLayoutLongPress;


            // Focus settings are applied only on the first attachment, when there is no previous
            // element.
            if (e.OldElement == null)
            {
                Focusable=true;
                FocusableInTouchMode=true;
            }

        }


        void ViewGroup_Click(object sender, EventArgs e)
        {
            
        }

        public override bool CallOnClick()
        {
            return base.CallOnClick();
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The base handler runs first and its result is returned unchanged, so the switch only
            // adds visual effects and never changes whether the event is consumed.
            bool value = base.OnTouchEvent(e);
            switch (e.Action)
            {
                // ButtonPress comes from mouse or stylus buttons. StartAnimation is not awaited,
                // so the fade continues after this method returns.
                case MotionEventActions.ButtonPress:
                    StartAnimation();
                    break;
                // On release the opacity is set to full, and then the click handler drops it to
                // 0.5 again, so each tap ends with a fade from 0.5 back to 1.
                case MotionEventActions.Up:
                    if (element != null)
                        element.Opacity = 1f;
                    StackLayoutCustomRenderer_Click(null, EventArgs.Empty);
                    break;
                // A cancelled gesture only restores full opacity, with no fade and no click.
                case MotionEventActions.Cancel:
                    if (element != null)
                        element.Opacity = 1f;
                    break;
                case MotionEventActions.Down:
                    // A new touch may raise a long press again.
                    Pressed = false;
                    if (element != null)
                        StartAnimation();
                    break;
            }
        
        return value;
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return base.OnInterceptTouchEvent(ev);
        }

        void StackLayoutCustomRenderer_LongClick(object sender, View.LongClickEventArgs e)
        {
            if (element != null)

            {
                // Passes the element's own IdToSend back to its triggerEvent method.
                element.triggerEvent(element.IdToSend, EventArgs.Empty);
                element.Opacity = 1f;
            }
        }

        void StackLayoutCustomRenderer_Click(object sender, EventArgs e)
        {
            if (element != null)
            {
                StartAnimation(); 
            }

        }



        /// <summary>
        /// Example: opacity jumps to 0.5, then FadeTo animates it to 1 over 700 ms. Calling again
        /// during a fade sets it back to 0.5 and starts another fade.
        /// </summary>
        async Task StartAnimation()
        {
            if (element != null)
            {
                element.Opacity = 0.5f;
                await element.FadeTo(1, 700);

            }
        }

        void OnLongPress(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A lighter dim than the 0.5 used by StartAnimation.
        /// </summary>
        void OnFirstTap(object sender, EventArgs e)
        {
            if (element != null)
                element.Opacity = 0.7f;
        }

        void OnSingleTap(object sender, EventArgs e)
        {
            if (element != null)
                element.Opacity = 1f;
        }

        void HandleTouch(object sender, TouchEventArgs e)
        {
            _detector.OnTouchEvent(e.Event);
        }

        void HandleGenericMotion(object sender, GenericMotionEventArgs e)
        {
            _detector.OnTouchEvent(e.Event);
        }
    }

   
}
