namespace pribeRo
{
    /// <summary>
    /// The device DeviceDetail starts from.
    /// </summary>
    public static class DeviceManager
    {
        public static Device SelectedDevice { get; set; }
    }
}
