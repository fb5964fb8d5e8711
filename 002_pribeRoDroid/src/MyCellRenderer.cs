/*
 * Registers a renderer for MyCell whose only override passes every call unchanged to
 * ViewCellRenderer, so these cells render like ordinary view cells.
 */
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportCell(typeof(pribeRo.MyCell), typeof(pribeRo.Droid.MyCellRenderer))]
namespace pribeRo.Droid
{
    class MyCellRenderer : ViewCellRenderer
    {
        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            return base.GetCellCore(item, convertView, parent, context);
        }
    }
}
