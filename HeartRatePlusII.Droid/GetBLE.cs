/*
 * Returns the platform's default Bluetooth LE adapter, or null when obtaining it throws.
 */
using nexus.protocols.ble;

namespace HeartRatePlusII.Droid
{
	class GetBLE : IGetBLE
	{
		IBluetoothLowEnergyAdapter IGetBLE.GetBLE()
		{
			try
			{
				return BluetoothLowEnergyAdapter.ObtainDefaultAdapter(Android.App.Application.Context);
			}
			catch
			{
				return null;
			}
		}

	}
}
