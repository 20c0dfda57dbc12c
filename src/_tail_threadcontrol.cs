using System;

namespace PaviseApp
{
    /// <summary>
    /// EnterUse serialises one control operation; RequireForward and RequireRecovery throw when
    /// that kind of write is no longer authorised.
    /// </summary>
    internal interface IGameThreadControlAuthority
    {
        IDisposable EnterUse();
        void RequireForward();
        void RequireRecovery();
    }

    internal interface IGameThreadControlNative : IDisposable
    {
        bool TargetExited { get; }
        GameThreadControlObserved Read(HardThreadIdentity identity);
        GameThreadControlProcess ReadProcess();
        bool SetPriority(HardThreadIdentity identity, int value);
        bool SetIdeal(HardThreadIdentity identity, GameThreadControlProcessor value, out GameThreadControlProcessor previous);
    }

    internal interface IGameThreadControlStore : IDisposable
    {
        GameThreadControlJournal Load();
        void Save(long expectedRevision, GameThreadControlJournal journal);
    }

    internal interface IGameThreadPriorityReader
    {
        GameThreadControlObserved ReadPriority(HardThreadIdentity identity);
    }

    internal interface IGameThreadTimeCriticalAuthority
    {
        bool IsPlacementVerified(HardThreadIdentity thread);
    }

    internal interface IYieldChild : IDisposable
    {
        bool Owned { get; }
        int Read(out uint[] ids);
        bool Write(uint[] expected, uint[] desired);
    }

    internal interface ILaboratoryAudioDriver : IDisposable
    {
        System.Threading.WaitHandle RenderReady { get; }
        long Revision { get; }
        LaboratoryAudioEndpoint DefaultEndpoint();
        LaboratoryAudioPeriod Open(string endpointId);
        LaboratoryAudioPeriod Start(uint periodFrames);
        LaboratoryAudioPeriod ReadPeriod();
        void RenderSilence();
        void Close();
    }

    /// <summary>
    /// PlanStatus: 1 the plan exists, 0 it is gone, anything else unknown. DeviceIdentity is a
    /// GUID text naming this machine.
    /// </summary>
    internal interface ILaboratoryCurrentPowerPlatform : ILaboratoryPowerPlatform
    {
        string DeviceIdentity { get; }
        Guid ActivePlan();
        int PlanStatus(Guid plan);
    }

    internal interface ILaboratoryManualStore
    {
        bool Read(out string value);
        bool Write(string value);
    }

    /// <summary>
    /// Now is in UTC ticks. OwnerStatus: 1 the plan is the owned managed plan, 0 it is gone,
    /// anything else unknown. Flush re-applies the plan so written values take effect.
    /// </summary>
    internal interface ILaboratoryPowerPlatform
    {
        long Now { get; }
        bool OnAc { get; }
        bool HasBattery { get; }
        Guid ActiveManagedPlan();
        bool EppSupported(Guid plan);
        int OwnerStatus(Guid plan);
        uint? Read(Guid plan, Guid setting);
        bool Write(Guid plan, Guid setting, uint value);
        bool Flush(Guid plan);
        bool Load(out string journal);
        bool Save(string journal);
        void ResetSampling();
        LaboratoryPowerSample Sample(int pid, long creation);
    }

    /// <summary>
    /// Periods are in frames at SampleRate; FormatIdentity names the mix format.
    /// </summary>
    internal struct LaboratoryAudioPeriod
    {
        internal int SampleRate;
        internal string FormatIdentity;
        internal uint Default, Fundamental, Minimum, Maximum, Current;
    }

    /// <summary>
    /// Pending must stay 0: Evaluate reports default(LaboratoryEppDeviceKind) as "checking".
    /// </summary>
    internal enum LaboratoryEppDeviceKind
    {
        Pending = 0,
        Unknown = 1,
        Desktop = 2,
        Laptop = 3,
    }
}
