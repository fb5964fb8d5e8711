/*
 * Holds network connection settings as a sqlite-net row with no change notification. Id is a
 * primary key without AutoIncrement, so callers must assign it themselves.
 */
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    public class Settings : IObject
    {
        [PrimaryKey]
        public int Id { get; set; }
        public int TcpPort { get; set; }
        public string ServerURL { get; set; }
        public string RESTServerIP { get; set; }
        public int RESTServerPort { get; set; }

        public int LocalNetwork { get; set; }
        public int PortInLocalNetwork { get; set; }

    }
}
