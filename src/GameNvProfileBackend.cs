/*
 * Reads and edits NVIDIA driver profiles through nvapi64.dll. Its entries are looked up by numeric
 * interface id through nvapi_QueryInterface and called as Cdecl delegates over fixed-layout
 * structs. The outer class owns one driver session: its constructor checks the struct layout,
 * initializes the library, opens the session and loads the settings, and its lookups return
 * snapshot objects, or null on the statuses the code treats as not found. OpenWritable returns a
 * staged writer that opens a fresh NativeSession for every step, inside GameNvNativeGate, and
 * rechecks an authority delegate around each native call. Each write is staged alone, bound to a
 * pinned original.tsv journal record and an issued-operation file, committed by Save and confirmed
 * through a second fresh session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PaviseApp
{
    /// <summary>
    /// Owns one native session handle, held in the session field. Every public call first checks
    /// that the handle is nonzero, so the object cannot be used after Dispose.
    /// </summary>
    internal sealed class GameNvProfileBackend : IGameNvProfileReader, IDisposable
    {
        /// <summary>
        /// Delegate shapes for the native entries. Every entry returns an int status, where 0 means
        /// success, and takes the session handle and usually a profile handle. The structs are
        /// passed by ref so the driver can fill them in.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Open(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SessionCall(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Find(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FindApp(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string name,
            out IntPtr profile, ref Application application);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int GetInfo(IntPtr session, IntPtr profile, ref Profile info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int EnumApps(IntPtr session, IntPtr profile, uint start, ref uint count,
            ref Application app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int GetSetting(IntPtr session, IntPtr profile, uint id,
            ref Setting setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int EnumSettings(IntPtr session, IntPtr profile, uint start,
            ref uint count, ref Setting setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int Global(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CreateProfileCall(IntPtr session, ref Profile profile, out IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int CreateAppCall(IntPtr session, IntPtr profile, ref Application application);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetCall(IntPtr session, IntPtr profile, ref Setting setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int DeleteSettingCall(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int DeleteAppCall(IntPtr session, IntPtr profile, [MarshalAs(UnmanagedType.LPWStr)] string exactPath);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int DeleteProfileCall(IntPtr session, IntPtr profile);

        /// <summary>
        /// Native application record. ValidateAbi checks this layout at runtime: two uints, four
        /// 2048-char UTF-16 strings, Flags, then Command, 12 + 2048 * 10 = 20492 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Application
        {
            internal uint Version;
            internal uint Predefined;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Friendly;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Launcher;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Folder;
            internal uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Command;
        }

        /// <summary>
        /// Native profile metadata: 20 bytes of uints plus one 2048-char name, 4116 bytes. Apps and
        /// Settings are the counts that Snapshot reads and later compares again.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Profile
        {
            internal uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Name;
            internal uint Support;
            internal uint Predefined;
            internal uint Apps;
            internal uint Settings;
        }

        /// <summary>
        /// Native setting record, 12320 bytes. Value and Predefined are each followed by a
        /// 4096-byte pad. NewSetting allocates those pads because the marshaler needs arrays of
        /// exactly SizeConst length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
        struct Setting
        {
            internal uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            internal string Name;
            internal uint Id;
            internal uint Type;
            internal uint Location;
            internal uint CurrentPredefined;
            internal uint PredefinedValid;
            internal uint Predefined;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
            internal byte[] PredefinedPad;
            internal uint Value;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
            internal byte[] ValuePad;
        }

        /// <summary>
        /// Char limit shared by every ByValTStr field. Text and the writer's constructor reject
        /// strings of this length or longer, so a value always fits with its terminator and is
        /// never silently truncated.
        /// </summary>
        const int NameBytes = 2048;

        /// <summary>
        /// Read-only entry points, resolved once in the constructor. NativeSession borrows them
        /// through its reader field.
        /// </summary>
        readonly SessionCall load;
        readonly SessionCall close;
        readonly Find find;
        readonly FindApp findApp;
        readonly GetInfo info;
        readonly EnumApps enumApps;
        readonly GetSetting get;
        readonly EnumSettings enumSettings;
        readonly Global global;
        /// <summary>
        /// Zero before open and after Dispose. Active uses it as the liveness test.
        /// </summary>
        IntPtr session;

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl,
            EntryPoint = "nvapi_QueryInterface")]
        static extern IntPtr Query(uint id);
        /// <summary>
        /// Turns an interface id into a typed delegate. A missing entry throws
        /// NotSupportedException with the id in hex, so a driver without that entry fails at
        /// construction, not at first use.
        /// </summary>
        static T Resolve<T>(uint id) where T : class
        {
            IntPtr p = Query(id);
            if (p == IntPtr.Zero)
                throw new NotSupportedException("NVIDIA readonly entry unavailable: "
                    + id.ToString("X8"));
            return (T)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(T));
        }
        /// <summary>
        /// Turns any nonzero native status into an IOException naming the operation.
        /// </summary>
        static void Ok(int status, string operation)
        {
            if (status != 0)
                throw new IOException("NVIDIA readonly " + operation + " failed: "
                    + status.ToString());
        }
        /// <summary>
        /// Lets a single status value mean "absent" (false) while every other failure still throws.
        /// For example, FindProfile passes -163: that status yields false and null, 0 yields true,
        /// and any other status throws.
        /// </summary>
        internal static bool FoundStatus(int status, int exactNotFound,
            string operation)
        {
            if (status == exactNotFound) return false;
            Ok(status, operation);
            return true;
        }
        /// <summary>
        /// Builds the struct version word from the marshaled size in the low bits and the revision
        /// shifted left 16. For Application revision 4 that is 20492 | 0x40000 = 0x4500C, and for
        /// Profile revision 1 it is 4116 | 0x10000 = 0x11014.
        /// </summary>
        static uint Version<T>(uint revision = 1)
        {
            return (uint)Marshal.SizeOf(typeof(T)) | (revision << 16);
        }
        /// <summary>
        /// Confirms a 64-bit process and the exact marshaled sizes, field offsets and version words
        /// before any native call, because a mismatched layout would let the driver read or write
        /// the wrong bytes. For example, Setting.Value must sit at 4 + 4096 + 24 + 4096 = 28 + 2048
        /// * 2 + 4096.
        /// </summary>
        internal static void ValidateAbi()
        {
            if (IntPtr.Size != 8 ||
                Marshal.SizeOf(typeof(Profile)) != 20 + 2048 * 2 ||
                Marshal.SizeOf(typeof(Application)) != 12 + 2048 * 10 ||
                Marshal.SizeOf(typeof(Setting)) != 32 + 2048 * 2 + 4096 * 2 ||
                Marshal.OffsetOf(typeof(Application), "Version").ToInt32() != 0 ||
                Marshal.OffsetOf(typeof(Application), "Predefined").ToInt32() != 4 ||
                Marshal.OffsetOf(typeof(Application), "Name").ToInt32() != 8 ||
                Marshal.OffsetOf(typeof(Application), "Friendly").ToInt32() !=
                    8 + 2048 * 2 ||
                Marshal.OffsetOf(typeof(Application), "Launcher").ToInt32() !=
                    8 + 2048 * 4 ||
                Marshal.OffsetOf(typeof(Application), "Folder").ToInt32() !=
                    8 + 2048 * 6 ||
                Marshal.OffsetOf(typeof(Application), "Flags").ToInt32() !=
                    8 + 2048 * 8 ||
                Marshal.OffsetOf(typeof(Application), "Command").ToInt32() !=
                    12 + 2048 * 8 ||
                Marshal.OffsetOf(typeof(Profile), "Apps").ToInt32() !=
                    12 + 2048 * 2 ||
                Marshal.OffsetOf(typeof(Profile), "Settings").ToInt32() !=
                    16 + 2048 * 2 ||
                Marshal.OffsetOf(typeof(Setting), "Location").ToInt32() !=
                    12 + 2048 * 2 ||
                Marshal.OffsetOf(typeof(Setting), "Value").ToInt32() !=
                    28 + 2048 * 2 + 4096 ||
                Version<Application>(4) != 20492u + (4u << 16) ||
                Version<Profile>(1) != 4116u + (1u << 16) ||
                Version<Setting>(1) != 12320u + (1u << 16))
                throw new NotSupportedException(
                    "NVIDIA readonly V4 application ABI mismatch");
        }
        /// <summary>
        /// Resolves close before opening the session. If Open or the first Reload then fails,
        /// Dispose can still close the handle. If a failure comes before Open, session is still
        /// zero and Dispose does nothing.
        /// </summary>
        internal GameNvProfileBackend()
        {
            try
            {
                ValidateAbi();
                Ok(Resolve<Init>(0x150E828)(), "initialize");
                close = Resolve<SessionCall>(0xDAD9CFF8);
                load = Resolve<SessionCall>(0x375DBD6B);
                find = Resolve<Find>(0x7E4A9A0B);
                findApp = Resolve<FindApp>(0xEEE566B2);
                info = Resolve<GetInfo>(0x61CD6FD6);
                enumApps = Resolve<EnumApps>(0x7FA2173A);
                get = Resolve<GetSetting>(0x73BF8338);
                global = Resolve<Global>(0x617BFF9F);
                enumSettings = Resolve<EnumSettings>(0xAE3039DA);
                Ok(Resolve<Open>(0x694D52E)(out session), "open session");
                Reload();
            }
            catch (Exception e)
            {
                // Hands the original exception and Dispose to CleanupSequence.Complete, then
                // rethrows the original exception.
                CleanupSequence.Complete(e, Dispose);
                throw;
            }
        }
        void Active()
        {
            if (session == IntPtr.Zero)
                throw new ObjectDisposedException("Readonly game NVIDIA session");
        }
        public void Reload()
        {
            Active();
            Ok(load(session), "reload");
        }
        /// <summary>
        /// The Version field must be set before the call so the driver knows which struct revision
        /// it is filling. Status -166 is mapped to null; any other failure throws.
        /// </summary>
        public GameNvProfile FindApplication(string fullPathOrName)
        {
            Active();
            Application app = new Application();
            app.Version = Version<Application>(4);
            IntPtr profile;
            int status = findApp(session, fullPathOrName, out profile, ref app);
            if (!FoundStatus(status, -166, "find application")) return null;
            return Snapshot(profile);
        }
        public GameNvProfile FindProfile(string name)
        {
            Active();
            IntPtr profile;
            int status = find(session, name, out profile);
            if (!FoundStatus(status, -163, "find profile")) return null;
            return Snapshot(profile);
        }
        /// <summary>
        /// Unlike FindProfile, this treats a not-found profile as an error. Write paths use it
        /// because they need a handle that already exists, and a zero handle from a successful call
        /// is rejected as well.
        /// </summary>
        IntPtr Handle(string name)
        {
            Active();
            IntPtr p;
            Ok(find(session, name, out p), "find existing profile");
            if (p == IntPtr.Zero)
                throw new InvalidDataException("Missing existing profile handle");
            return p;
        }
        /// <summary>
        /// Reads metadata, then the application list and settings, then reads the metadata again.
        /// If any count, name or flag differs between the two reads, the snapshot is rejected
        /// rather than mixing states.
        /// </summary>
        GameNvProfile Snapshot(IntPtr profile)
        {
            if (profile == IntPtr.Zero)
                throw new InvalidDataException("Missing readonly profile handle");
            Profile meta = new Profile();
            meta.Version = Version<Profile>();
            Ok(info(session, profile, ref meta), "profile metadata");
            if (meta.Version != Version<Profile>())
                throw new InvalidDataException("Profile metadata version changed");
            List<GameNvApplication> apps = new List<GameNvApplication>();
            // Only a profile with exactly one application is enumerated. With zero the list stays
            // empty; with two or more it also stays empty and the completeness flag passed at the
            // end (Apps <= 1) is false.
            if (meta.Apps == 1)
            {
                uint count = 1;
                Application app = new Application();
                app.Version = Version<Application>(4);
                Ok(enumApps(session, profile, 0, ref count, ref app),
                    "application metadata");
                if (count != 1 || app.Version != Version<Application>(4))
                    throw new InvalidDataException("Application membership/version changed");
                apps.Add(new GameNvApplication(app.Name, app.Friendly, app.Launcher,
                    app.Folder, app.Flags, app.Command, app.Predefined));
            }
            uint local = 0;
            bool skipped = false;
            // Enumerates settings one at a time only when the metadata count is at most 4096. A
            // larger count leaves local at 0 and skipped false.
            if (meta.Settings <= 4096)
            {
                HashSet<uint> seen = new HashSet<uint>();
                for (uint i = 0; i <= 4096; ++i)
                {
                    uint count = 1;
                    Setting candidate = NewSetting(0);
                    int status = enumSettings(session, profile, i, ref count,
                        ref candidate);
                    // Status -7, or success with count 0, ends the enumeration and sets skipped.
                    // For example, with three settings, indices 0 to 2 are checked and index 3
                    // stops the loop.
                    if (status == -7 || (status == 0 && count == 0))
                    {
                        skipped = true;
                        break;
                    }
                    Ok(status, "enumerate profile settings");
                    // Each record must be a single entry of the expected version with Location
                    // from 0 to 3, and the seen set rejects an Id returned twice. Only Location 0
                    // entries are counted as local.
                    if (count != 1 || candidate.Version != Version<Setting>() ||
                        candidate.Location > 3 || !seen.Add(candidate.Id))
                        throw new InvalidDataException(
                            "Incomplete or inconsistent NVIDIA local setting enumeration");
                    // Index 4096 is read and validated but not counted. The loop then leaves with
                    // skipped still false.
                    if (i == 4096) break;
                    if (candidate.Location == 0) ++local;
                }
            }
            // Structurally bind the opaque application/setting list to its
            // earlier counts: any membership change fails.
            Profile confirmed = new Profile();
            confirmed.Version = Version<Profile>();
            Ok(info(session, profile, ref confirmed), "verify profile membership");
            if (confirmed.Version != meta.Version ||
                confirmed.Name != meta.Name ||
                confirmed.Predefined != meta.Predefined ||
                confirmed.Apps != meta.Apps ||
                confirmed.Settings != meta.Settings)
                throw new IOException("NVIDIA application/settings membership changed during metadata read");
            return new GameNvProfile(meta.Name, meta.Predefined, meta.Settings,
                apps, meta.Apps <= 1, local, skipped);
        }
        /// <summary>
        /// Builds a setting request with its version, id and Type 0. The two pads are allocated at
        /// full size so the marshaler can copy them into the native struct.
        /// </summary>
        static Setting NewSetting(uint id)
        {
            Setting setting = new Setting();
            setting.Version = Version<Setting>();
            setting.Id = id;
            setting.Type = 0;
            setting.PredefinedPad = new byte[4096];
            setting.ValuePad = new byte[4096];
            return setting;
        }
        /// <summary>
        /// Status -160 yields a result with the first flag false and all zeros. A found setting
        /// must echo the requested id and version and have Type 0, otherwise it throws.
        /// </summary>
        GameNvSetting ReadHandle(IntPtr profile, uint id)
        {
            GameNvPrelaunchPlan.RequireId(id);
            Setting setting = NewSetting(id);
            int status = get(session, profile, id, ref setting);
            if (!FoundStatus(status, -160, "read setting"))
                return new GameNvSetting(false, 0, 0, 0, 0, 0);
            if (setting.Id != id || setting.Type != 0 ||
                setting.Version != Version<Setting>())
                throw new InvalidDataException("NVIDIA setting ID/type/version mismatch");
            return new GameNvSetting(true, setting.Value, setting.Location,
                setting.CurrentPredefined, setting.PredefinedValid, setting.Predefined);
        }
        public GameNvSetting Read(string profileName, uint id)
        {
            return ReadHandle(Handle(profileName), id);
        }
        /// <summary>
        /// Reads the setting from the profile returned by the Global entry instead of from a named
        /// profile.
        /// </summary>
        public GameNvSetting Reference(uint id)
        {
            Active();
            IntPtr p;
            Ok(global(session, out p), "selected global profile");
            if (p == IntPtr.Zero)
                throw new InvalidDataException("Missing selected global profile");
            return ReadHandle(p, id);
        }
        /// <summary>
        /// Clears the field before calling close, so a second Dispose, or one after a failed close,
        /// does nothing and Active throws from then on.
        /// </summary>
        public void Dispose()
        {
            IntPtr s = session;
            session = IntPtr.Zero;
            if (s != IntPtr.Zero) Ok(close(s), "close session");
        }

        /// <summary>
        /// Shared guard for names and paths sent to the driver: nonempty, shorter than NameBytes,
        /// with no embedded NUL.
        /// </summary>
        static void Text(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length >= NameBytes ||
                value.IndexOf('\0') >= 0)
                throw new InvalidDataException("NVIDIA string is not an exact bounded value");
        }

        /// <summary>
        /// Checks that the recovery receipt was bound to exactly these name, path, scope, ownership
        /// and predefined values. It then asks the authority for recovery or forward permission
        /// once before building the writer. The delegates passed on let the writer repeat that
        /// check, and open a new NativeSession, at each step.
        /// </summary>
        internal static IGameNvProfileWriter OpenWritable(
            GameNvNativeAuthority authority, GameNvPrelaunchPlan plan,
            GameNvRecoveryIdentity original, string name, string path,
            bool own, uint predefined, string scopeHash,
            IDictionary<uint, GameNvSetting> originals,
            IDictionary<uint, uint> targets, bool recovery)
        {
            if (authority == null || original == null) throw new ArgumentNullException(
                "Original NVIDIA authority");
            if (!original.ResourceBound || original.ProfileName != name ||
                original.ProfileScopeHash != scopeHash || original.OwnResources != own ||
                original.ProfilePredefined != predefined || original.Executable != path)
                throw new InvalidDataException(
                    "Native provider lacks its bound original resource receipt");
            if (recovery) authority.RequireRecovery(original);
            else authority.RequireForward(plan);
            return new GameNvFreshProfileWriter(delegate
            {
                return new NativeSession();
            }, GameNvNativeGate.Enter, delegate
            {
                authority.RequireForward(plan);
            }, delegate
            {
                authority.RequireRecovery(original);
            }, original, name, path, own, predefined, scopeHash, originals,
                                                targets, recovery);
        }

        /// <summary>
        /// Pairs a fresh reader session with the write entries. Reads forward to the reader; writes
        /// use reader.session and look up profile handles by name on every call.
        /// </summary>
        sealed class NativeSession : IGameNvProfileWriter, IGameNvProfileReader
        {
            readonly GameNvProfileBackend reader;
            readonly CreateProfileCall create;
            readonly CreateAppCall bind;
            readonly SetCall set;
            readonly DeleteSettingCall remove;
            readonly DeleteAppCall unbind;
            readonly DeleteProfileCall delete;
            readonly SessionCall save;

            /// <summary>
            /// The reader is created first, so its session is already open. If resolving a write
            /// entry fails, that session is closed through CleanupSequence before the exception is
            /// rethrown.
            /// </summary>
            internal NativeSession()
            {
                reader = new GameNvProfileBackend();
                try
                {
                    create = Resolve<CreateProfileCall>(0xCC176068);
                    bind = Resolve<CreateAppCall>(0x4347A9DE);
                    set = Resolve<SetCall>(0x577DD202);
                    remove = Resolve<DeleteSettingCall>(0xE4A26362);
                    unbind = Resolve<DeleteAppCall>(0x2C694BC6);
                    delete = Resolve<DeleteProfileCall>(0x17093206);
                    save = Resolve<SessionCall>(0xFCBC7E14);
                }
                catch (Exception nativeError)
                {
                    CleanupSequence.Complete(nativeError, reader.Dispose);
                    throw;
                }
            }

            public void Reload()
            {
                reader.Reload();
            }

            public GameNvProfile FindApplication(string path)
            {
                return reader.FindApplication(path);
            }

            public GameNvProfile FindProfile(string name)
            {
                return reader.FindProfile(name);
            }

            public GameNvSetting Read(string name, uint id)
            {
                return reader.Read(name, id);
            }

            public GameNvSetting Reference(uint id)
            {
                return reader.Reference(id);
            }

            /// <summary>
            /// The returned handle is only checked for zero. Later calls find the profile again by
            /// name through Handle.
            /// </summary>
            public void CreateProfile(string name)
            {
                Text(name);
                Profile profile = new Profile();
                profile.Version = Version<Profile>();
                profile.Name = name;
                IntPtr handle;
                Ok(create(reader.session, ref profile, out handle),
                    "create game profile");
                if (handle == IntPtr.Zero)
                    throw new InvalidDataException("Created NVIDIA profile has no handle");
            }

            /// <summary>
            /// Binds by setting only Name to the full path; every other string is empty and Flags
            /// is 0. The Application version must be revision 4, the same as in lookups.
            /// </summary>
            public void Bind(string name, string path)
            {
                Text(path);
                Application app = new Application();
                app.Version = Version<Application>(4);
                app.Name = path;
                app.Friendly = "";
                app.Launcher = "";
                app.Folder = "";
                app.Flags = 0;
                app.Command = "";
                Ok(bind(reader.session, reader.Handle(name), ref app),
                    "bind exact game application");
            }

            /// <summary>
            /// A null value deletes the override; any other value writes it through a fresh setting
            /// record of Type 0.
            /// </summary>
            public void SetUserOverride(string name, uint id, uint? value)
            {
                GameNvPrelaunchPlan.RequireId(id);
                IntPtr profile = reader.Handle(name);
                if (value == null)
                {
                    Ok(remove(reader.session, profile, id),
                        "delete owned game override");
                    return;
                }
                Setting setting = NewSetting(id);
                setting.Value = value.Value;
                Ok(set(reader.session, profile, ref setting),
                    "write game DWORD override");
            }

            public void Unbind(string name, string path)
            {
                Text(path);
                Ok(unbind(reader.session, reader.Handle(name), path),
                    "unbind owned exact application");
            }

            public void DeleteEmptyProfile(string name)
            {
                Ok(delete(reader.session, reader.Handle(name)),
                    "delete owned empty profile");
            }

            /// <summary>
            /// Persists the changes made in this session. Without it, a later fresh session reloads
            /// and would not see the staged change.
            /// </summary>
            public void Save()
            {
                reader.Active();
                Ok(save(reader.session), "save game profile");
            }

            public void Dispose()
            {
                reader.Dispose();
            }
        }

        /// <summary>
        /// Each instance is one transaction over one profile and one executable. At most one
        /// operation is pending at a time: Stage records it along with a stamp of the state it
        /// expects, and Save applies it once, persists it and reads it back through a separate
        /// session.
        /// </summary>
        sealed class GameNvFreshProfileWriter : IGameNvProfileWriter,
            IGameNvProfileRecoveryContext
        {
            readonly Func<IGameNvProfileWriter> open;
            readonly Func<IDisposable> gate;
            readonly Action forward, recover;
            readonly GameNvRecoveryIdentity original;
            readonly string name, path, scope;
            readonly bool own;
            readonly uint predefined;
            readonly Dictionary<uint, GameNvSetting> originals;
            readonly Dictionary<uint, uint> targets;
            bool recovery, disposed;
            /// <summary>
            /// The pending and verify actions, together with the pending stamp, value, id and
            /// operation name, form the staged operation. Clear resets them all together.
            /// </summary>
            Action<IGameNvProfileWriter> pending, verify;
            string pendingScope, pendingValue, pendingOperation;
            uint? pendingId;
            /// <summary>
            /// Held open for the writer's lifetime with FileShare.Read, so no other handle can open
            /// the original record for writing while this writer exists.
            /// </summary>
            System.IO.FileStream originalPin;

            internal GameNvFreshProfileWriter(Func<IGameNvProfileWriter> sessionFactory,
                Func<IDisposable> enter, Action requireForward, Action requireRecovery,
                GameNvRecoveryIdentity identity, string profile, string executable,
                bool owned, uint profilePredefined, string scopeHash,
                IDictionary<uint, GameNvSetting> oldValues,
                IDictionary<uint, uint> desired, bool recoveryMode)
            {
                // Rejects relative or non-normalized paths, since GetFullPath must return the same
                // string. It also rejects predefined values above 1, and an owned profile must
                // have predefined 0.
                if (sessionFactory == null || enter == null || requireForward == null ||
                    requireRecovery == null || identity == null)
                    throw new ArgumentNullException("Original NVIDIA transaction dependencies");
                if (string.IsNullOrEmpty(profile) || profile.Length >= NameBytes ||
                    profile.IndexOf('\0') >= 0 ||
                    !Path.IsPathRooted(executable) ||
                    Path.GetFullPath(executable) != executable ||
                    executable.Length >= NameBytes ||
                    executable.IndexOf('\0') >= 0 ||
                    profilePredefined > 1 || (owned && profilePredefined != 0))
                    throw new InvalidDataException("Invalid exact NVIDIA write scope");
                open = sessionFactory;
                gate = enter;
                forward = requireForward;
                recover = requireRecovery;
                original = identity;
                name = profile;
                path = executable;
                own = owned;
                predefined = profilePredefined;
                scope = scopeHash;
                originals = new Dictionary<uint, GameNvSetting>(oldValues);
                targets = new Dictionary<uint, uint>(desired);
                recovery = recoveryMode;
                // Every target must ask for the value 1 on an id that also has a recorded original
                // value.
                foreach (KeyValuePair<uint,uint> pair in targets)
                {
                    GameNvPrelaunchPlan.RequireId(pair.Key);
                    if (pair.Value != 1 || !originals.ContainsKey(pair.Key))
                        throw new InvalidDataException("Unsupported native game target");
                }
                // Requires exactly two originals, the two ids that RequireOriginal checks, and at
                // least one target.
                if (!original.ResourceBound || original.ProfileName != name ||
                    original.ProfilePredefined != predefined ||
                    original.ProfileScopeHash != scope ||
                    original.OwnResources != own || original.Executable != path ||
                    originals.Count != 2 || targets.Count == 0)
                    throw new InvalidDataException(
                        "Native transaction lacks exact original resource binding");
                string originalPath = Path.Combine(
                    original.JournalDirectory, "original.tsv");
                NoReparse.CheckPath(originalPath);
                originalPin = new System.IO.FileStream(originalPath,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                // If the pinned record fails validation, the stream is released before rethrowing,
                // so a failed construction leaves no open file.
                try { RequireOriginal(); }
                catch { originalPin.Dispose(); originalPin = null; throw; }
            }

            /// <summary>
            /// Reads the whole pinned file, from 1 byte to 1 MiB, in a loop until every byte is
            /// read, and rewinds it. It then requires the hash to match the identity and all 14
            /// decoded fields to match this writer's state.
            /// </summary>
            void RequireOriginal()
            {
                if (originalPin == null || originalPin.Length < 1 ||
                    originalPin.Length > 1048576)
                    throw new InvalidDataException("No pinned native original");
                byte[] bytes = new byte[(int)originalPin.Length];
                originalPin.Position = 0;
                int n; int o = 0;
                while (o < bytes.Length)
                {
                    n = originalPin.Read(bytes, o, bytes.Length - o);
                    if (n <= 0) throw new EndOfStreamException();
                    o += n;
                }
                originalPin.Position = 0;
                if (GameNvText.Hash(bytes) != original.OriginalHash)
                    throw new InvalidDataException("Native original bytes changed");
                Dictionary<string, string> record = GameNvText.Decode(bytes);
                if (record.Count != 14 || record["schema"] != "game-nv-original-1" ||
                    record["lease"] != original.LeaseToken ||
                    record["profile"] != name ||
                    record["predefined"] != predefined.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) ||
                    record["scope"] != scope ||
                    record["own"] != (own ? "1" : "0") ||
                    record["target"] != path ||
                    record["image"] != original.ImageHash ||
                    record["plan"] != original.PlanHash)
                    throw new InvalidDataException("Native original resource fields differ");
                new GameNvRecoveryIdentity(record["plan_text"], original.PlanHash,
                    path, original.ImageHash);
                // For each of the two known ids, the record must hold the original value text and
                // either "1" (targeted) or "leave" (not targeted).
                foreach (uint id in new uint[] {GameNvPrelaunchPlan.PStateId,GameNvPrelaunchPlan.OpenGlId})
                {
                    string hex = id.ToString("X8");
                    if (record["original." + hex] != originals[id].Text ||
                        record["target." + hex] !=
                            (targets.ContainsKey(id) ? "1" : "leave"))
                        throw new InvalidDataException("Native original key vector differs");
                }
            }

            /// <summary>
            /// Requires the journal file issued-&lt;operation&gt;.tsv, for example issued-bind.tsv,
            /// to be byte for byte the four-field record tying this lease and original hash to that
            /// operation. A file with any other length or content throws.
            /// </summary>
            void RequireIssued(string operation)
            {
                RequireOriginal();
                string path = Path.Combine(original.JournalDirectory,
                    "issued-" + operation + ".tsv");
                NoReparse.CheckPath(path);
                byte[] expected = GameNvText.Encode(
                    new Dictionary<string, string>
                    {
                        { "schema", "game-nv-phase-1" },
                        { "lease", original.LeaseToken },
                        { "original", original.OriginalHash },
                        { "operation", "issued-" + operation }
                    });
                using (System.IO.FileStream stream = new System.IO.FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length != expected.Length)
                        throw new InvalidDataException("Native issued operation changed");
                    for (int i = 0; i < expected.Length; ++i)
                        if (stream.ReadByte() != expected[i])
                            throw new InvalidDataException(
                                "Native issued operation is not bound to original");
                }
            }

            void Active()
            {
                if (disposed) throw new ObjectDisposedException("Game NVIDIA fresh writer");
            }

            /// <summary>
            /// Rechecks the recovery or forward authority according to the current mode. A denial
            /// throws from the authority delegate.
            /// </summary>
            void Require()
            {
                Active();
                if (recovery) recover();
                else forward();
            }

            /// <summary>
            /// Switches to recovery only for the same plan, executable, image, original hash,
            /// journal directory and profile. Any staged operation is dropped, and the recovery
            /// authority is checked before the flag is set.
            /// </summary>
            public void BeginRecovery(GameNvRecoveryIdentity identity)
            {
                Active();
                if (identity == null || identity.PlanHash != original.PlanHash ||
                    identity.Executable != path ||
                    identity.ImageHash != original.ImageHash ||
                    identity.OriginalHash != original.OriginalHash ||
                    identity.JournalDirectory != original.JournalDirectory ||
                    identity.ProfileName != name)
                    throw new InvalidDataException("Recovery changed original game identity");
                Clear();
                recover();
                recovery = true;
            }

            /// <summary>
            /// Each read enters the gate and opens a brand-new session, reloaded from the driver.
            /// Authority is rechecked between every step, so a revoked permission stops the read
            /// partway through.
            /// </summary>
            T ReadFresh<T>(Func<IGameNvProfileWriter, T> read)
            {
                Require();
                using (IDisposable reentrant = gate())
                {
                    Require();
                    using (IGameNvProfileWriter api = open())
                    {
                        Require();
                        api.Reload();
                        Require();
                        T value = read(api);
                        Require();
                        return value;
                    }
                }
            }

            /// <summary>
            /// Does nothing when no operation is pending, because every read already reloads in its
            /// own session. Discarding a staged operation is refused.
            /// </summary>
            public void Reload()
            {
                Active();
                if (pending != null)
                    throw new InvalidOperationException(
                        "Cannot discard an issued staged NVIDIA operation");
            }

            public GameNvProfile FindApplication(string query)
            {
                return ReadFresh(delegate(IGameNvProfileWriter api)
                {
                    return api.FindApplication(query);
                });
            }

            public GameNvProfile FindProfile(string profile)
            {
                return ReadFresh(delegate(IGameNvProfileWriter api)
                {
                    return api.FindProfile(profile);
                });
            }

            public GameNvSetting Read(string profile, uint id)
            {
                GameNvPrelaunchPlan.RequireId(id);
                return ReadFresh(delegate(IGameNvProfileWriter api)
                {
                    return api.Read(profile, id);
                });
            }

            public GameNvSetting Reference(uint id)
            {
                GameNvPrelaunchPlan.RequireId(id);
                return ReadFresh(delegate(IGameNvProfileWriter api)
                {
                    return api.Reference(id);
                });
            }

            /// <summary>
            /// Fetches the profile and requires it to be unchanged. Not-owned profiles must still
            /// have the recorded scope hash. Owned profiles may hold only this executable as a
            /// plain exact binding with predefined 0. Absence is allowed only when allowAbsent is
            /// set and the profile is owned.
            /// </summary>
            GameNvProfile Scope(IGameNvProfileWriter api, bool allowAbsent)
            {
                GameNvProfile current = api.FindProfile(name);
                if (current == null)
                {
                    if (allowAbsent && own) return null;
                    throw new IOException("Game profile disappeared before native commit");
                }
                if (current.Name != name || current.Predefined != predefined ||
                    !current.CompleteApplications || !current.CompleteLocalSettings ||
                    (!own && current.ScopeHash != scope) ||
                    (own && (current.Applications.Count > 1 ||
                        (current.Applications.Count == 1 &&
                         (!current.Applications[0].IsPlainExactPath(path) ||
                          current.Applications[0].Predefined != 0)))))
                    throw new IOException("Native game profile scope changed");
                return current;
            }

            /// <summary>
            /// Compact state fingerprint, for example "absent" or the scope hash plus ":" plus the
            /// local setting count. Save compares it with the value captured at staging.
            /// </summary>
            static string Stamp(GameNvProfile profile)
            {
                return profile == null ? "absent" :
                    profile.ScopeHash + ":" + profile.LocalSettingCount;
            }

            void Stage(string profile, uint? id, string operation, Action<IGameNvProfileWriter> stage,
                Action<IGameNvProfileWriter> readback)
            {
                Require();
                // Only one pending operation, within the original profile,
                // may be staged at a time.
                if (profile != name || pending != null)
                    throw new InvalidOperationException(
                        "NVIDIA operation escaped its original scope or transaction");
                // The issued journal file must exist before anything is staged. Then, in a fresh
                // reloaded session, the current scope stamp and, for setting writes, the current
                // value text are captured for Save to compare.
                RequireIssued(operation);
                using (IDisposable reentrant = gate())
                {
                    Require();
                    using (IGameNvProfileWriter api = open())
                    {
                        Require();
                        api.Reload();
                        Require();
                        GameNvProfile current = Scope(api, true);
                        pendingScope = Stamp(current);
                        pendingValue = id != null ? api.Read(name, id.Value).Text : null;
                        Require();
                    }
                }
                pendingId = id;
                pending = stage;
                verify = readback;
                pendingOperation = operation;
            }

            /// <summary>
            /// Allowed only for an owned profile in forward mode. At commit the profile must still
            /// be absent, and no application may match the full path or its bare file name.
            /// Afterwards the profile must exist with no applications and no local settings.
            /// </summary>
            public void CreateProfile(string profile)
            {
                if (!own || recovery)
                    throw new InvalidOperationException("No original profile creation authority");
                Stage(profile, null, "create", delegate(IGameNvProfileWriter api)
                {
                    if (Scope(api, true) != null ||
                        api.FindApplication(path) != null ||
                        api.FindApplication(System.IO.Path.GetFileName(path)) != null)
                        throw new IOException("Existing application/profile cannot be claimed");
                    api.CreateProfile(name);
                }, delegate(IGameNvProfileWriter api)
                {
                    GameNvProfile post = Scope(api, false);
                    if (post.Applications.Count != 0 || post.LocalSettingCount != 0)
                        throw new IOException("Created profile is not locally empty");
                });
            }

            /// <summary>
            /// Forward-only and owned-only, for this exact path. The profile must be empty, and no
            /// profile may already claim the path or file name. Afterwards exactly one plain exact
            /// binding must remain.
            /// </summary>
            public void Bind(string profile, string exactPath)
            {
                if (!own || recovery || exactPath != path)
                    throw new InvalidOperationException("No exact owned binding authority");
                Stage(profile, null, "bind", delegate(IGameNvProfileWriter api)
                {
                    GameNvProfile pre = Scope(api, false);
                    if (pre.Applications.Count != 0 || pre.LocalSettingCount != 0 ||
                        api.FindApplication(path) != null ||
                        api.FindApplication(System.IO.Path.GetFileName(path)) != null)
                        throw new IOException("Owned application binding changed");
                    api.Bind(name, path);
                }, delegate(IGameNvProfileWriter api)
                {
                    GameNvProfile post = Scope(api, false);
                    if (post.Applications.Count != 1 ||
                        !post.Applications[0].IsPlainExactPath(path))
                        throw new IOException("Exact binding did not persist");
                });
            }

            /// <summary>
            /// Forward mode may only write 1, over a baseline with no user override, and only when
            /// the policy evaluates to Ready. Recovery may only write the baseline value back, or
            /// null to delete the override if the baseline had none.
            /// </summary>
            public void SetUserOverride(string profile, uint id, uint? value)
            {
                GameNvPrelaunchPlan.RequireId(id);
                uint expected; GameNvSetting baseline;
                if (!targets.TryGetValue(id, out expected) ||
                    !originals.TryGetValue(id, out baseline))
                    throw new InvalidOperationException("Unissued game setting");
                // Forward writes are constrained by the existing policy.
                // Recovery may only restore the baseline override, or its absence.
                if (!recovery && (value != 1u ||
                    baseline.UserOverride ||
                     GameNvProfilePolicy.Evaluate(id, 1u, baseline).State !=
                        GameNvPending.Ready))
                    throw new InvalidOperationException("Value/provenance escaped game policy");
                if (recovery && value !=
                    (baseline.UserOverride ? baseline.Value : (uint?)null))
                    throw new InvalidOperationException("Value/provenance escaped game policy");
                // The operation name includes the id as 8 hex digits, so each setting has its own
                // issued journal file.
                Stage(profile, id, (recovery ? "restore-" : "set-") + id.ToString("X8"),
                    delegate(IGameNvProfileWriter api)
                    {
                        GameNvProfile pre = Scope(api, false);
                        if (pre.Applications.Count != 1 ||
                            !pre.Applications[0].IsPlainExactPath(path))
                            throw new IOException("No exact target binding");
                        GameNvSetting before = api.Read(name, id);
                        // Recovery expects the owned target value; a forward
                        // write expects the baseline to be unchanged.
                        bool mismatch = recovery ?
                            (!before.UserOverride || before.Value != expected) :
                            (own ?
                             (before.UserOverride ||
                              before.Resolved != baseline.Resolved ||
                              (before.Resolved && before.Value != baseline.Value)) :
                             before.Text != baseline.Text);
                        if (mismatch)
                            throw new IOException(
                                "Current native override is not the owned expected value");
                        api.SetUserOverride(name, id, value);
                    }, delegate(IGameNvProfileWriter api)
                    {
                        // This proves the set and delete readback.
                        Scope(api, false);
                        GameNvSetting after = api.Read(name, id);
                        if (after.UserOverride != (value != null) ||
                            (value != null && after.Value != value.Value))
                            throw new IOException("Native override persistence/provenance differs");
                    });
            }

            /// <summary>
            /// Recovery-only cleanup of an owned binding. It runs only while the profile has no
            /// local settings and exactly the one plain exact binding, and afterwards no
            /// application may remain.
            /// </summary>
            public void Unbind(string profile, string exactPath)
            {
                if (!own || !recovery || exactPath != path)
                    throw new InvalidOperationException("No original application cleanup authority");
                Stage(profile, null, "unbind", delegate(IGameNvProfileWriter api)
                {
                    GameNvProfile pre = Scope(api, false);
                    if (pre.LocalSettingCount != 0 || pre.Applications.Count != 1 ||
                        !pre.Applications[0].IsPlainExactPath(path))
                        throw new IOException("Owned application acquired foreign data");
                    api.Unbind(name, path);
                }, delegate(IGameNvProfileWriter api)
                {
                    if (Scope(api, false).Applications.Count != 0)
                        throw new IOException("Owned binding did not disappear");
                });
            }

            /// <summary>
            /// Recovery-only and owned-only. The profile must have no applications or local
            /// settings before deletion, and FindProfile must return null afterwards.
            /// </summary>
            public void DeleteEmptyProfile(string profile)
            {
                if (!own || !recovery)
                    throw new InvalidOperationException("No original profile deletion authority");
                Stage(profile, null, "delete", delegate(IGameNvProfileWriter api)
                {
                    GameNvProfile pre = Scope(api, false);
                    if (pre.Applications.Count != 0 || pre.LocalSettingCount != 0)
                        throw new IOException("Only locally empty owned profile may be deleted");
                    api.DeleteEmptyProfile(name);
                }, delegate(IGameNvProfileWriter api)
                {
                    if (api.FindProfile(name) != null)
                        throw new IOException("Owned profile deletion did not persist");
                });
            }

            /// <summary>
            /// Commits the single staged operation. It checks that the stamp and value still match,
            /// checks the issued record before and after the staged action, saves, then reads back
            /// in a second fresh session. The finally block clears the operation whether or not
            /// this succeeds, so a failed Save needs a new Stage.
            /// </summary>
            public void Save()
            {
                Active();
                if (pending == null)
                    throw new InvalidOperationException("No issued native operation to save");
                Action<IGameNvProfileWriter> stage = pending;
                Action<IGameNvProfileWriter> done = verify;
                // Once the binary boundary is crossed, never replay the same
                // session/profile mutation through an ambiguous fault.
                try
                {
                    Require();
                    using (IDisposable reentrant = gate())
                    {
                        Require();
                        using (IGameNvProfileWriter api = open())
                        {
                            Require();
                            api.Reload();
                            Require();
                            if (Stamp(Scope(api, true)) != pendingScope ||
                                (pendingId != null &&
                                 api.Read(name, pendingId.Value).Text != pendingValue))
                                throw new IOException(
                                    "Native scope/value changed between preparation and commit");
                            RequireIssued(pendingOperation);
                            stage(api);
                            Require();
                            RequireIssued(pendingOperation);
                            api.Save();
                        }
                        Require();
                        using (IGameNvProfileWriter verifier = open())
                        {
                            Require();
                            verifier.Reload();
                            Require();
                            done(verifier);
                            Require();
                        }
                    }
                }
                finally
                {
                    Clear();
                }
            }

            /// <summary>
            /// Drops every part of the staged operation together, so no action is left paired with
            /// a stale stamp.
            /// </summary>
            void Clear()
            {
                pending = verify = null;
                pendingScope = pendingValue = pendingOperation = null;
                pendingId = null;
            }

            /// <summary>
            /// Marks the writer disposed, which makes later calls throw, and releases the pinned
            /// original record.
            /// </summary>
            public void Dispose()
            {
                Clear();
                disposed = true;
                if (originalPin != null)
                {
                    originalPin.Dispose();
                    originalPin = null;
                }
            }
        }
    }
}
