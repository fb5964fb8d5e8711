/*
 * An internal class holding only an empty constructor, no state.
 */
namespace pribeRo.Utils
{
    class ShrinkImage
    {
        public ShrinkImage()
        {
        }
    }
}
