namespace CyteRel.Native
{
    /// <summary>
    /// A patient record as read for editing: the raw fields and the versions an update must send
    /// back so that the service can refuse a record that changed meanwhile.
    /// </summary>
    internal sealed class PatientProfile(object data, object version, object lastUpdate, object nameVersion, object nameLastUpdate)
    {
        internal object Data { get; } = data;
        internal object Version { get; } = version;
        internal object LastUpdate { get; } = lastUpdate;
        internal object NameVersion { get; } = nameVersion;
        internal object NameLastUpdate { get; } = nameLastUpdate;
    }
}
