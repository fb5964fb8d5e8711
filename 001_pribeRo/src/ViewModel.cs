/*
 * Holds an observable data collection, created empty so it starts non-null and notifies bound
 * views of changes.
 */
using Syncfusion.SfChart.XForms;
using System.Collections.ObjectModel;

namespace pribeRo
{
    public class ViewModel
    {
        public ObservableCollection<ChartData> Data { get; set; }

        public ViewModel()
        {
            Data = new ObservableCollection<ChartData>();
        }
    }
}
