/*
 * Declares one parameterless Init method for implementers to provide.
 */
namespace pribeRo.Utils
{
    public interface IChartInit
    {
        void Init();
    }
}
