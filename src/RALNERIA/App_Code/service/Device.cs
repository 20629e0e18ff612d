namespace RALNERIA.App_Code.service
{
    /// <summary>
    /// Strumento Bluetooth: nome e dispositivo con la sua porta seriale
    /// </summary>
    public class Device
    {
        public string FriendlyName { get; set; }
        public BluetoothService.BluetoothDevice BTHDevice { get; set; }
    }
}
