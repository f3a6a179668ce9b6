/*
 * Enum naming how a PC config compares with the device's copy.
 */
namespace ObdaRia.utilities
{
    public enum ConfigSyncStatus
    {
        InSync,
        PcMissing,
        Conflict,
        DeviceEmpty,
        NoDeviceVolume
    }
}
