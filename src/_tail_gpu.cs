using System;

namespace PaviseApp
{
    /// <summary>
    /// Restore writes back the original value of one graphics preference. ReadValue returns null
    /// when the value is absent and WriteValue(null) deletes it. LoadReceipt never returns null.
    /// </summary>
    internal interface IGraphicsPreferenceStore
    {
        string ReadValue();
        bool WriteValue(string value);
        string LoadReceipt();
        bool SaveReceipt(string value);
    }

    internal interface IGameNvProfileRecoveryContext
    {
        void BeginRecovery(GameNvRecoveryIdentity identity);
    }

    /// <summary>
    /// Every change is staged by name and persists only after Save. A null override value deletes
    /// the user override.
    /// </summary>
    internal interface IGameNvProfileWriter : IGameNvProfileReader
    {
        void CreateProfile(string name);
        void Bind(string name, string exactPath);
        void SetUserOverride(string name, uint id, uint? value);
        void Unbind(string name, string exactPath);
        void DeleteEmptyProfile(string name);
        void Save();
    }

    internal interface IGameNvRuntimeAdmission
    {
        GameNvTargetPhase Recheck(GameNvPrelaunchPlan plan);
        void RequireRecovery(GameNvRecoveryIdentity receipt);
    }

    /// <summary>
    /// NVIDIA driver-settings (DRS) DWORD access for one application profile keyed by the file
    /// name. TryGetDword returns 1 when found, 0 when the setting is absent and a negative status
    /// on error.
    /// </summary>
    internal interface INvDrsDriver
    {
        bool Available { get; }
        bool TryOpenSession(out IntPtr session);
        void CloseSession(IntPtr session);
        bool SaveSession(IntPtr session);
        bool FindOrCreateAppProfile(IntPtr session, string exe, out IntPtr profile);
        int TryGetDword(IntPtr session, IntPtr profile, uint id, out uint value);
        bool SetDword(IntPtr session, IntPtr profile, uint id, uint value, out int status);
        bool DeleteSetting(IntPtr session, IntPtr profile, uint id);
    }

    /// <summary>
    /// Orchestration must stay 0: an automatic rule leaves Strategy at its default and encodes it
    /// as "auto".
    /// </summary>
    internal enum SchedulingStrategy
    {
        Orchestration = 0,
        RenderBoost = 1,
        RenderCore = 2,
        DependencyBoost = 3,
        RenderCoreTimeCritical = 4,
        GamePriority = 5,
        RetiredGentle = 6,
    }

    /// <summary>
    /// The names are written to logs through ToString.
    /// </summary>
    internal enum UnifiedWorkloadKind
    {
        Observe = 0,
        PresenterContributor = 1,
        ParallelWorker = 2,
        SerialHot = 3,
        DependentHot = 4,
    }
}
