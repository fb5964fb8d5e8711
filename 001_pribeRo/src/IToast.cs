/*
 * Platform service showing a text message briefly or for longer.
 */
namespace pribeRo
{
    public interface IToast
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
