/*
 * Paints a vertical linear gradient behind a GradientColorStack and draws its children over it.
 * The two colours are copied from the element when the renderer is first attached to it. Each draw
 * then fills the canvas with the gradient before the base draws the children.
 */
using System;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(pribeRo.GradientColorStack), typeof(pribeRo.Droid.GradientColorStackRenderer))]
namespace pribeRo.Droid
{
    public class GradientColorStackRenderer : VisualElementRenderer<Xamarin.Forms.StackLayout>
    {
        Xamarin.Forms.Color StartColor { get; set; }
        Xamarin.Forms.Color EndColor { get; set; }

        public GradientColorStackRenderer(Context context) : base(context)
        {

        }

        protected override void DispatchDraw(Canvas canvas)
        {
            // The gradient runs from y 0 to the view's Height, start colour at the top and end
            // colour at the bottom.
            var gradient = new LinearGradient(0, 0, 0, Height, StartColor.ToAndroid(), EndColor.ToAndroid(), Shader.TileMode.Mirror);
            var paint = new Paint()
            {
                Dither = true,
            };
            paint.SetShader(gradient);
            canvas.DrawPaint(paint);

            // The base draw comes after the fill so the children appear on top of the gradient.
            base.DispatchDraw(canvas);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);

            // Returns without copying colours when the renderer is detached or is moving from an
            // old element, so colours are only read on a first attach.
            if(e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                // If the element is not a GradientColorStack, gradientStack is null, the exception
                // is swallowed and the colours keep their defaults.
                var gradientStack = e.NewElement as GradientColorStack;
                StartColor = gradientStack.StartColor;
                EndColor = gradientStack.EndColor;
            }
            catch (Exception)
            {

            }
        }
    }
}
