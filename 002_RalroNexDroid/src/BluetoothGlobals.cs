/*
 * Process-wide Bluetooth connection flags, held as mutable static fields any code can read or set.
 */
namespace RalroNex.Droid
{
    public static class BluetoothGlobals
    {
        public static bool BluetoothConnecting = false;
        public static bool BluetoothConnected = false;
    }
}
