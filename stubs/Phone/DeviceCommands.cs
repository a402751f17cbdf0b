// The phone's commands for the Bluetooth LE devices around it (stubs/Plugin.BLE).
static class DeviceCommands
{
    public static void Register()
    {
    }
}
