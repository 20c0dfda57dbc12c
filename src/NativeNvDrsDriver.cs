/*
 * Adapts the static NvApi calls to the INvDrsDriver interface by forwarding each member unchanged,
 * so callers depend on the interface and can be given a different implementation.
 */
using System;

namespace PaviseApp
{
    internal sealed class NativeNvDrsDriver : INvDrsDriver
    {
        public bool Available { get { return NvApi.Available; } }
        public bool TryOpenSession(out IntPtr session) { return NvApi.TryOpenSession(out session); }
        public void CloseSession(IntPtr session) { NvApi.CloseSession(session); }
        public bool SaveSession(IntPtr session) { return NvApi.SaveSession(session); }
        public bool FindOrCreateAppProfile(IntPtr session, string exe, out IntPtr profile)
        { return NvApi.FindOrCreateAppProfile(session, exe, out profile); }
        /// <summary>
        /// The int result is NvApi's own status, passed through without any mapping.
        /// </summary>
        public int TryGetDword(IntPtr session, IntPtr profile, uint id, out uint value)
        { return NvApi.TryGetDword(session, profile, id, out value); }
        public bool SetDword(IntPtr session, IntPtr profile, uint id, uint value, out int status)
        { return NvApi.SetDword(session, profile, id, value, out status); }
        public bool DeleteSetting(IntPtr session, IntPtr profile, uint id)
        { return NvApi.DeleteSetting(session, profile, id); }
        public NativeNvDrsDriver() { }
    }
}
