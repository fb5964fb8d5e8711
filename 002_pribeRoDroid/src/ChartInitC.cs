using pribeRo.Utils;

namespace pribeRo.Droid
{
	class ChartInitC : IChartInit
	{
		/// <summary>
		/// Does nothing on Android, so IChartInit callers get a no-op here.
		/// </summary>
		public void Init()
	    {
	    }
	}
}
