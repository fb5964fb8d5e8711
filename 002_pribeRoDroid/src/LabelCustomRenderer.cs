using System;
using System.ComponentModel;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(pribeRo.MyLabel), typeof(pribeRo.Droid.LabelCustomRenderer))]
namespace pribeRo.Droid
{
    class LabelCustomRenderer : LabelRenderer
    {

        static object _lock = new object();

     

        /// <summary>
        /// Each label keeps its own measured font size and parent size.
        /// </summary>
        double fontSize;
        SizeRequest parentSizeBefore;
        volatile bool widthIsCalc;
        volatile bool heightIsCalc;

        public LabelCustomRenderer(Context context) : base (context)
        {
            widthIsCalc = false;
            heightIsCalc = false;

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // One line keeps the measured width equal to the full text width, which the shrink
            // loop relies on.
            Control.SetSingleLine(true);
            Control.SetLines(1);

        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            lock (_lock)
            {
                if (e.PropertyName.Equals("WIDTH",
           StringComparison.CurrentCultureIgnoreCase))
                {

                    var label = Element;
                    if (Element != null)
                    {

                        fontSize = label.FontSize;
                        // The parent must be a StackLayout, otherwise the cast gives null and
                        // Measure throws.
                        parentSizeBefore = (label.Parent as StackLayout).Measure(double.PositiveInfinity,
                                                                                 double.PositiveInfinity);


                        // Width -1 means not laid out yet and 0 collapsed or hidden, so nothing
                        // shrinks; otherwise the font drops 0.5 per step, e.g. 14 to 12.5 in
                        // three steps.
                        while (label.Width > 0 &&
                            label.Width < label.Measure(double.PositiveInfinity, double.PositiveInfinity).Request.Width)
                        {
                            label.FontSize -= .5;
                        }

                        widthIsCalc = true;
                    }


                }

                if (e.PropertyName.Equals("Height",
          StringComparison.CurrentCultureIgnoreCase))
                {
                    heightIsCalc = true;
                }

                // The flags are reset once the margin is added, so it is added once for each new
                // width and height, against the parent size measured with that width.
                if(widthIsCalc && heightIsCalc)
                {
                    var label = Element;

                    var newParentSize = (label.Parent as StackLayout).Measure(double.PositiveInfinity,
                                                                                        double.PositiveInfinity);

                    var margin = label.Margin;
                    // Half the height lost goes to each side, e.g. parent 40 before and 34 after
                    // adds 3 top and bottom.
                    var deltaH = (parentSizeBefore.Request.Height - newParentSize.Request.Height) / 2.0;

                    margin.Bottom += deltaH;
                    margin.Top += deltaH;

                    label.Margin = margin;
                    widthIsCalc = heightIsCalc = false;
                }

            }

           
        }
    }
}
