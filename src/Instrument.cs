/*
 * Plain data holder that pairs a display name, a port and an address with a USB device handle from
 * the UsbHid library; each property reads or writes its backing field with no checks.
 */
using UsbHid;

public class Instrument
{
    private string _FriendlyName;
    private string _Port;
    private string _Address;
    private USB.USBDevice _Device;

    public string FriendlyName
    {
        get { return _FriendlyName; }
        set { _FriendlyName = value; }
    }

    public string Port
    {
        get { return _Port; }
        set { _Port = value; }
    }

    public string Address
    {
        get { return _Address; }
        set { _Address = value; }
    }

    public USB.USBDevice Device
    {
        get { return _Device; }
        set { _Device = value; }
    }

}
