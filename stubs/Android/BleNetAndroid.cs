// Stand-in for ble.net-android (nexus.protocols.ble): BluetoothLowEnergyAdapter.ObtainDefaultAdapter, giving the phone's Bluetooth stand-in.
using Android.Content;

namespace nexus.protocols.ble
{
    public static class BluetoothLowEnergyAdapter
    {
        public static IBluetoothLowEnergyAdapter ObtainDefaultAdapter(Context context) => new StandIns.StrapAdapter();
    }
}
