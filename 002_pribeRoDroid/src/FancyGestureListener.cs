/*
 * Turns Android gesture callbacks into three events (long press, single tap, first tap), each
 * raised with the sender field set by the owner. A Pressed flag is set on every down and gates the
 * long press, which fires only while the flag is still set. A scroll whose current move comes 700
 * ms or more after its down event clears the flag and so suppresses a later long press. Double
 * taps, double-tap events, flings and scrolls always report themselves as unhandled.
 */
using System;
using Android.Views;

namespace pribeRo.Droid
{
    class FancyGestureListener : GestureDetector.SimpleOnGestureListener
    {
        /// <summary>
        /// Both lock objects are static, so every listener instance shares them.
        /// </summary>
        static object _locker = new object();
        static object _lock = new object();
        public object sender;
        long time;
        volatile bool pressed;

        public event EventHandler MyOnLongPress;
        public event EventHandler OnSingleTap;
        public event EventHandler OnFirstTap;

        public bool Pressed
        {
            get
            {
                lock (_lock)
                {
                    return pressed;
                }
            }
            set
            {
                lock (_lock)
                {
                    pressed = value;
                }
            }
        }

        public override void OnLongPress(MotionEvent e)
        {
           
                lock (_locker)
                {
                    // Long press clears the flag before raising the event, so it fires at most
                    // once per down.
                    if (!Pressed)
                    {
                        return;
                    }

                    Pressed = false;

                    MyOnLongPress?.Invoke(sender,EventArgs.Empty);
                }

      

            base.OnLongPress(e);
        }

        public override bool OnDoubleTap(MotionEvent e)
        {
            return false;
        }

        public override bool OnDoubleTapEvent(MotionEvent e)
        {
            return false;
        }

        public override bool OnSingleTapUp(MotionEvent e)
        {
            OnFirstTap?.Invoke(sender, EventArgs.Empty);
            return base.OnSingleTapUp(e);
        }

        public override bool OnDown(MotionEvent e)
        {

            // The down time is only recorded when no press is already pending.
            if (!Pressed)
            {
                time = e.EventTime;
            }
     

            Pressed = true;

            return base.OnDown(e);
        }

        public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            return false;
        }

        public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            Console.WriteLine("scroll");
           
                lock (_locker)
                {
                    if (Pressed)
                    {
                        // EventTime is in milliseconds: a down at 1000 and a move at 1750 gives
                        // 750, which clears the flag.
                        var dT = e2.EventTime - e1.EventTime;
                        Console.WriteLine(dT);
                        if (dT >= 700)
                        {
                            Pressed = false;
                        }
                    }
                }
         

            // Returning false leaves the scroll unconsumed.
            return false;
        }

        public override void OnShowPress(MotionEvent e)
        {
            base.OnShowPress(e);
        }

        public override bool OnSingleTapConfirmed(MotionEvent e)
        {

            OnSingleTap?.Invoke(sender,EventArgs.Empty);
            return base.OnSingleTapConfirmed(e);
        }
    }
}
