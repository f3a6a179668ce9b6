/*
 * Enums naming how a difference between PC and device configs was settled or prompted.
 */
namespace ObdaRia.ModelView
{
    public enum ConfigSyncResolution
    {
        UsedDevice,
        KeptPc,
        Declined
    }
    public enum ConfigSyncPromptResult
    {
        None,
        SyncFromDevice,
        KeepPc,
        Declined
    }
}
