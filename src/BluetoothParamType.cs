/*
 * Integer codes for Bluetooth parameter kinds.
 */
namespace Protocols
{
    internal enum BluetoothParamType
    {
        /// <summary>
        /// Counting from 1, the blank line skips no value, so PneumaticSystemPressure is 7.
        /// </summary>
        Frequency = 1,
        Temperature,
        MalfunctionMask,
        UnitEventsMask,
        TotalFuelConsumption,
        BatteryLevel,

        PneumaticSystemPressure,
        DeflectionAngle,
        BatteryPower
    }
}
