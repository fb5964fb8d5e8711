/*
 * Holds one named numeric reading together with the device time it carries.
 */
using System;
using Xamarin.Forms;
using System.Net.Sockets;
namespace pribeRo
{
	public class ChartData
	{
		public string Name { set; get; }
		public DateTime DeviceDateTime { set; get; }
		public double Value { set; get; }
	}
}
