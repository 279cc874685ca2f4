/*
 * Reads and writes one DWORD in the NVIDIA driver profile that owns a game executable, through
 * NVAPI functions resolved by ID from nvapi64.dll. The outer class is the IGpuSettingBackend:
 * ReadFresh reports the current state, ValidateDesired checks a requested value against fixed
 * limits and the driver's enumerated values, and CompareWrite re-reads and writes only if nothing
 * changed since the expected state. Each of these opens its own Drs session, which initializes
 * NVAPI and loads settings in its constructor and tears them down in Dispose.
 */
using System.Globalization; using System.IO;
using System; using System.Linq; using System.Runtime.InteropServices;
namespace PCOptimizer
{
    internal sealed class NvidiaGameSettings(string executable,uint settingId,PhysicalGpuTestConsent? permit=null,NvidiaAliasScope? aliasScope=null) : IGpuSettingBackend
    {
        private string game=executable; private uint id=settingId; private PhysicalGpuTestConsent? consent=permit; private NvidiaAliasScope? scope=aliasScope;
        /// <summary>
        /// With an alias scope only the frame-limit ID passes; without one, the power ID or the
        /// frame-limit ID passes.
        /// </summary>
        private static void Allowed(uint id,NvidiaAliasScope? scope){ if(scope!=null&&id!=NvidiaPerGame.FrameLimitId) throw new NotSupportedException("Alias physical validation is frame-cap only"); if(id!=NvidiaPerGame.PowerId&&id!=NvidiaPerGame.FrameLimitId) throw new NotSupportedException("Only power-policy and explicit frame-limit DWORDs are implemented; no latency/VSync guessing."); }
        internal const int StatusSettingNotFound=-160; internal const int StatusExecutableNotFound=-166;
        /// <summary>
        /// 0 means present and the not-found code means absent; any other status becomes an
        /// IOException rather than being read as absent.
        /// </summary>
        internal static bool SettingPresent(int code){ if(code==0)return true; if(code==StatusSettingNotFound)return false; throw new IOException("NVAPI status "+code);}
        internal static bool ProfileFound(int code){ if(code==0)return true; if(code==StatusExecutableNotFound)return false; throw new IOException("NVAPI status "+code);}
        /// <summary>
        /// For the frame limit, a driver that enumerates both 0 and 1023 opens the whole range
        /// 0..1023: values {0,1023} accept 144 for the frame limit but not for power.
        /// </summary>
        internal static bool AdvertisedValue(uint id,uint[] values,uint value) => values.Contains(value) || (id==NvidiaPerGame.FrameLimitId && values.Contains(0u) && values.Contains(1023u) && value<=1023u);
        /// <summary>
        /// Checked in order: bit 0 of the mask clear wins first, so mask 2 with one application
        /// gives GEFORCE_NOT_ADVERTISED; then more than one application means shared, and zero or
        /// negative means unverified; only exactly one passes.
        /// </summary>
        internal static string? ProfileExclusion(uint gpuMask,int applicationCount)
            => (gpuMask&1u)==0?"NVIDIA_PROFILE_GEFORCE_NOT_ADVERTISED":applicationCount>1?"NVIDIA_PROFILE_SHARED":applicationCount!=1?"NVIDIA_PROFILE_APP_COUNT_UNVERIFIED":null;
        /// <summary>
        /// The ID is written as eight hex digits, so 0x10 becomes "00000010".
        /// </summary>
        public string Identity => (scope==null?"NVIDIA/":"NVIDIA_ALIAS/")+Path.GetFullPath(game)+"/"+id.ToString("X8");
        public bool WriteAuthorized => consent!=null;
        public GpuSettingState ReadFresh(){ Allowed(id,scope); using var drs=new Drs(); return drs.Read(game,id,scope); }
        /// <summary>
        /// NumberStyles.None accepts digits only, so "+5" or " 5" is rejected. The context string
        /// must match exactly, so a changed profile, driver or executable identity blocks the edit.
        /// When an override already exists, its value must also parse and be advertised, so that it
        /// can be written back later.
        /// </summary>
        public void ValidateDesired(GpuSettingState current,GpuSettingState desired){ Allowed(id,scope); if(!current.Supported||!desired.Supported||current.Context!=desired.Context) throw new NotSupportedException("Profile/driver/game identity changed"); if(!uint.TryParse(desired.Value,NumberStyles.None,CultureInfo.InvariantCulture,out var value)) throw new ArgumentException("DWORD required"); if(id==NvidiaPerGame.PowerId&&value>NvidiaPerGame.PowerPreferMax&&value!=NvidiaPerGame.PowerOptimal) throw new NotSupportedException("Only PREFERRED_PSTATE 0 (adaptive), 1 (prefer maximum performance) and 5 (optimal power, driver default) are allowed"); if(id==NvidiaPerGame.FrameLimitId&&value>360u) throw new NotSupportedException("Frame cap out of allowed range"); using var drs=new Drs(); var advertised=drs.Values(id); if(!AdvertisedValue(id,advertised,value)) throw new NotSupportedException("Value not enumerated by this driver"); if(current.Defined) { if(!uint.TryParse(current.Value,NumberStyles.None,CultureInfo.InvariantCulture,out var originalValue)||!AdvertisedValue(id,advertised,originalValue)) throw new NotSupportedException("Original NVIDIA override cannot be safely restored"); } }
        /// <summary>
        /// The fresh read and the write share one session, and the record comparison against
        /// expected must succeed before anything is set. A defined value is re-checked against the
        /// driver and set; an undefined one removes the override. Save runs last, so an exception
        /// earlier leaves the change uncommitted when the session is disposed.
        /// </summary>
        public void CompareWrite(GpuSettingState expected,GpuSettingState desired){ consent?.Demand(); if(consent==null)throw new UnauthorizedAccessException("Native NVIDIA writes locked"); Allowed(id,scope); using var drs=new Drs(); if(drs.Read(game,id,scope)!=expected) throw new GpuConflictException("NVIDIA compare failed; external changes preserved"); if(desired.Context!=expected.Context) throw new InvalidDataException("NVIDIA identity mismatch"); if(desired.Defined) { var value=uint.Parse(desired.Value,CultureInfo.InvariantCulture); if(!AdvertisedValue(id,drs.Values(id),value)) throw new NotSupportedException("NVIDIA value unsupported"); drs.Set(id,value);} else drs.Delete(id); drs.Save(); }
        /// <summary>
        /// The profile handle is overwritten by every lookup in Read or FindProfile, so GetSetting,
        /// Set and Delete act on whichever profile was found last.
        /// </summary>
        internal sealed class Drs:IDisposable{private readonly Query query; private nint session,profile; private bool initialized; private readonly SignedDriverLibrary lib=new("nvapi64.dll","NVIDIA");
            /// <summary>
            /// initialized is set only after the first call succeeds, so the cleanup in the catch
            /// undoes only the steps that happened.
            /// </summary>
            internal Drs(){try{query=lib.Export<Query>("nvapi_QueryInterface");Check(Bind<NoArgs>(22079528u)());initialized=true;Check(Bind<Create>(110417198u)(out session));Check(Bind<Session>(928890219u)(session));}catch{Dispose();throw;}}
            /// <summary>
            /// The pointer is resolved again on every call; a zero pointer throws with the ID in
            /// hex.
            /// </summary>
            private T Bind<T>(uint id)where T:Delegate{var p=query(id);if(p==0)throw new NotSupportedException("NVAPI interface missing: "+id.ToString("X"));return Marshal.GetDelegateForFunctionPointer<T>(p);}
            /// <summary>
            /// Zero-filled, then the first Int32 gets the size in the low bits and 1 at bit 16, so
            /// 12296 is stamped as 77832.
            /// </summary>
            private static nint Buffer(int size){var p=Marshal.AllocHGlobal(size);Marshal.Copy(new byte[size],0,p,size);Marshal.WriteInt32(p,size|(1<<16));return p;}
            /// <summary>
            /// All three buffers are freed in the finally, whether the lookup fails or returns
            /// early.
            /// </summary>
            internal GpuSettingState Read(string game,uint id,NvidiaAliasScope? scope=null){string context=GameIdentity.Capture(game),exe=Path.GetFullPath(game); var app=Buffer(12296);var info=Buffer(4116);var value=Buffer(12320);
                // No profile is created: any nonzero lookup status throws.
                try{var status=Bind<FindApplication>(4008011442u)(session,exe,out profile,app);if(status!=0)throw new NotSupportedException("Existing game profile not found: NVAPI "+status);Check(Bind<Info>(1640853462u)(session,profile,info));
                    // A shared profile is tolerated only when an alias scope has first accepted
                    // the loaded profile contents. meta joins the game identity, the profile name
                    // (UTF-16 from offset 4, trailing nulls trimmed), the driver version and
                    // branch, the mask, the value at 4104, the application count and any scope
                    // suffix. Any change in these alters Context.
                    uint gpuMask=(uint)Marshal.ReadInt32(info,4100);int appCount=Marshal.ReadInt32(info,4108);if(scope!=null){var firsts=NvidiaProfileInspection.ReadLoaded(p=>query(p),session,profile,game);scope.Demand(game,firsts);} var manualExclusion=ProfileExclusion(gpuMask,appCount); if(manualExclusion!=null && !(manualExclusion=="NVIDIA_PROFILE_SHARED" && scope!=null)) throw new NotSupportedException("Unsupported or shared NVIDIA profile; "+manualExclusion+"; gpuMask="+gpuMask+"; applications="+appCount+"; predefined="+Marshal.ReadInt32(info,4104)+"; no edits permitted"); string profileName=Marshal.PtrToStringUni(info+4,2048)!.TrimEnd('\0');var branch=new System.Text.StringBuilder(64);Check(Bind<Driver>(690399917u)(out var version,branch));string meta=context+"|"+profileName+"|"+version+"|"+branch+"|"+gpuMask+"|"+Marshal.ReadInt32(info,4104)+"|"+appCount+scope?.ContextSuffix;
                    // A nonzero Int32 at 4104 is rejected as non-DWORD. The defined flag requires
                    // both 4108 and 4112 to be zero, and the value is read from 8220 as unsigned.
                    status=Bind<Get>(1941930808u)(session,profile,id,value);if(!SettingPresent(status))return new GpuSettingState("",false,meta,scope!=null);if(Marshal.ReadInt32(value,4104)!=0)throw new NotSupportedException("NVIDIA non-DWORD setting");var current=Marshal.ReadInt32(value,4108)==0&&Marshal.ReadInt32(value,4112)==0;return new GpuSettingState(((uint)Marshal.ReadInt32(value,8220)).ToString(CultureInfo.InvariantCulture),current,meta,true);}
                finally{Marshal.FreeHGlobal(app);Marshal.FreeHGlobal(info);Marshal.FreeHGlobal(value);} }
            /// <summary>
            /// Unlike Read, this returns null for an unknown executable. Its metadata omits the
            /// game identity and the scope suffix.
            /// </summary>
            internal (string Metadata,uint GpuMask,int ApplicationCount)? FindProfile(string game){var app=Buffer(12296);var info=Buffer(4116);
                try{if(!ProfileFound(Bind<FindApplication>(4008011442u)(session,Path.GetFullPath(game),out profile,app)))return null;Check(Bind<Info>(1640853462u)(session,profile,info));uint gpuMask=(uint)Marshal.ReadInt32(info,4100);int applicationCount=Marshal.ReadInt32(info,4108);string profileName=Marshal.PtrToStringUni(info+4,2048)!.TrimEnd('\0');var branch=new System.Text.StringBuilder(64);Check(Bind<Driver>(690399917u)(out var version,branch));return ($"{profileName}|{version}|{branch}|{gpuMask}|{Marshal.ReadInt32(info,4104)}|{applicationCount}",gpuMask,applicationCount);}
                finally{Marshal.FreeHGlobal(app);Marshal.FreeHGlobal(info);} }
            internal (bool Defined,uint Value)GetSetting(uint id){
                // Uses the same decoding as Read; an absent setting gives (false, 0).
                var value=Buffer(12320);try{var status=Bind<Get>(1941930808u)(session,profile,id,value);if(!SettingPresent(status))return(false,0);if(Marshal.ReadInt32(value,4104)!=0)throw new NotSupportedException("NVIDIA non-DWORD setting");return(Marshal.ReadInt32(value,4108)==0&&Marshal.ReadInt32(value,4112)==0,(uint)Marshal.ReadInt32(value,8220));}
                finally{Marshal.FreeHGlobal(value);} }
            /// <summary>
            /// The buffer holds 100 entries: 4112 + 100*4100 = 414112. The count passed in is 100.
            /// More than 100 reported, or a nonzero word at 8, is refused. Entry i is read at 4112
            /// + i*4100, so entry 2 sits at 12312.
            /// </summary>
            internal uint[] Values(uint id){var value=Buffer(414112);try{uint count=100u;Check(Bind<EnumValues>(784572304u)(id,ref count,value));uint actual=(uint)Marshal.ReadInt32(value,4);if(actual>100u||count>100u||Marshal.ReadInt32(value,8)!=0)throw new NotSupportedException("NVIDIA value metadata unsupported");return Enumerable.Range(0,(int)actual).Select(i=>(uint)Marshal.ReadInt32(value,4112+i*4100)).ToArray();}finally{Marshal.FreeHGlobal(value);}}
            /// <summary>
            /// Writes the same offsets that Read decodes: the ID at 4100, type 0 at 4104 and the
            /// value at 8220.
            /// </summary>
            internal void Set(uint id,uint value){var s=Buffer(12320);try{Marshal.WriteInt32(s,4100,(int)id);Marshal.WriteInt32(s,4104,0);Marshal.WriteInt32(s,8220,(int)value);Check(Bind<SetValue>(1467863554u)(session,profile,s));}finally{Marshal.FreeHGlobal(s);}}
            /// <summary>
            /// Delete removes the override from the current profile; Save commits the session's
            /// changes.
            /// </summary>
            internal void Delete(uint id)=>Check(Bind<DeleteValue>(3835847522u)(session,profile,id)); internal void Save()=>Check(Bind<Session>(4240211476u)(session));
            private static void Check(int c){if(c!=0)throw new IOException("NVAPI status "+c);}
            /// <summary>
            /// session is zeroed in a finally even if teardown throws, and a second call skips both
            /// NVAPI teardown steps; the library is released last.
            /// </summary>
            public void Dispose(){if(session!=0){try{Bind<Session>(3671707640u)(session);}finally{session=0;}}if(initialized){Bind<NoArgs>(3526090110u)();initialized=false;}lib.Dispose();}
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int NoArgs();
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int Create(out nint v);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int Session(nint v);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int Get(nint s,nint p,uint id,nint v);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int SetValue(nint s,nint p,nint v);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int DeleteValue(nint s,nint p,uint id);
            /// <summary>
            /// The executable path is marshalled as UTF-16.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Unicode)]private delegate int FindApplication(nint s,string app,out nint profile,nint a);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int Info(nint s,nint p,nint i);
            /// <summary>
            /// The branch is filled as an ANSI string into a 64-character builder.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]private delegate int Driver(out uint version,System.Text.StringBuilder branch);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int EnumValues(uint id,ref uint count,nint values);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint Query(uint id);
        }
    }
}
