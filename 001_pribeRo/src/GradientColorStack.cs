/*
 * A stack layout with plain, non-bindable start and end colours.
 */
using Xamarin.Forms;

namespace pribeRo
{
    public class GradientColorStack : StackLayout
    {
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
    }
}
