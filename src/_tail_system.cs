using System;

namespace PaviseApp
{
    internal interface IMaintenanceControl
    {
        bool TryRead(out MaintenanceValue value);
        bool TryWrite(int value, MaintenanceValue expected);
        bool TryDelete(MaintenanceValue expected);
        MaintenanceRuntimeSnapshot QueryRuntime();
    }

    internal interface IManagedPowerPlans
    {
        bool Exists(Guid scheme);
        bool IsOwned(Guid scheme);
        uint? Read(Guid scheme, Guid sub, Guid setting, bool ac);
        bool Write(Guid scheme, Guid sub, Guid setting, bool ac, uint value);
    }

    /// <summary>Execute returns an NTSTATUS; 0xC0000120 asks for the game-protected fallback.</summary>
    internal interface IManualMemoryNative
    {
        int Execute(ManualMemoryStep step);
        bool TryQuery(out ManualMemorySnapshot snapshot);
    }

    /// <summary>TryRead yields "" for an empty ledger and never null on success.</summary>
    internal interface IOptionalServiceLedger
    {
        bool TryRead(out string raw);
        bool TryWrite(string raw);
    }

    internal interface IPrivacyBackend
    {
        PrivacyPlan Inspect(string action, string selectedTarget);
        /// <summary>A null result is treated as unreadable.</summary>
        string Read(string action, string target);
        bool Write(string action, string target, string value);
    }

    internal interface IPrivacyRecoveryBackend
    {
        bool Satisfied(string action, string target, string current, string wanted);
        bool Restore(PerformanceActionStore.Receipt receipt);
    }

    internal enum IrqRebootState
    {
        Unknown,
        AwaitingReboot,
        Rebooted,
    }

    internal enum MaintenanceRuntimeState
    {
        Unknown,
        Unsupported,
        Idle,
        Running,
    }

    internal enum ManualMemoryStep
    {
        CombinePages,
        WorkingSets,
        FileCache,
        RegistryCache,
        ModifiedPages,
        StandbyLists,
        PaviseMemory,
    }

    internal enum ManualMemoryStepState
    {
        Succeeded,
        Unsupported,
        PermissionDenied,
        Failed,
    }

    /// <summary>Unknown is the default: a product whose state was not confirmed.</summary>
    internal enum SecurityProductState
    {
        Unknown,
        Active,
        Inactive,
    }
}
