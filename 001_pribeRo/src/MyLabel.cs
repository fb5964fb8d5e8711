/*
 * A label subclass that adds no members of its own.
 */
using Xamarin.Forms;

namespace pribeRo
{
    public class MyLabel : Label
    {


    }
}
