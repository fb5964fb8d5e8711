/*
 * Platform service exposing one parameterless request to vibrate the device.
 */
namespace pribeRo
{
    public interface IVibrate
    {
        void Vibrate();
    }
}
