/*
 * Registers an Android IChartInit with the Forms dependency service; Init does nothing.
 */
using pribeRo.Utils;

[assembly: Xamarin.Forms.Dependency(typeof(pribeRo.Droid.ChartInitC))]
namespace pribeRo.Droid
{
	class ChartInitC : IChartInit
	{
		public void Init()
	    {
	    }
	}
}
