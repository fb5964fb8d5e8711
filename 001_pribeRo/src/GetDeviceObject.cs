/*
 * Plain data holder for a device's id, password, IP address and server URL.
 */
namespace pribeRo
{
    public class GetDeviceObject
    {
        public int id { get; set; }
        public string password { get; set; }
        public string ipAddress { get; set; }
        public string serverUrl { get; set; }

    }
}
