namespace PaviseApp {
    /// <summary>One present PCI device with its interrupt configuration as the registry holds it.</summary>
    internal sealed class IrqDevice {
        internal string InstanceId = "", Name = "", ClassGuid = "", Bus = "", Service = "", DriverVersion = "";
        // MSI-X/multi-message devices may spread vectors the affinity policy does not pin as a whole.
        internal bool MultiMessageRisk;
        // The interrupt-management keys could be read, so the flags below are facts.
        internal bool ConfigurationKnown;
        // An affinity policy other than the default already sits on the device.
        internal bool IsPinned;
    }
}
