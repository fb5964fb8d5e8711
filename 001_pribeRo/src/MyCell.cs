/*
 * Lets outside code run the cell's tap handling as though tapped.
 */
using Xamarin.Forms;

namespace pribeRo
{
    public class MyCell : ViewCell
    {
        public void triggerEvent()
        {
            OnTapped();
        }
    }
}
