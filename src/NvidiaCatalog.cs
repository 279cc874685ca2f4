/*
 * Reads a fixed list of seven settings from the current driver profile through NVAPI and turns
 * each into a read-only GpuFeature. Read loads the signed nvapi64 library and resolves every entry
 * point by numeric id through the query export and N. It makes a startup call, opens and loads a
 * session, takes a profile handle and the driver version, then queries each setting and its
 * allowed values. A setting that cannot be read is recorded as Blocked or TooNew rather than
 * stopping the scan. The finally block makes a closing session call and a closing no-argument
 * call, each only when its matching step succeeded.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PCOptimizer;

internal sealed record NvidiaSettingInfo(uint Id, int Location, bool CurrentPredefined, bool ExplicitOverride, uint[] Values, int ValuesStatus, int ReadStatus=0);
internal static class NvidiaSettingsCatalog {
    internal const uint Power = 274197361, CacheEnabled = 1675263, CacheSize = 11306135, Refresh = 6600001, OpenGlGdi = 544392611, FrameCap = 277041154, Vsync = 11041231;
    internal static readonly (uint Id,string Name)[] Settings={(Power,"Power management"),(CacheEnabled,"Shader cache"),(CacheSize,"Shader cache size"),(Refresh,"Preferred refresh rate"),(OpenGlGdi,"OpenGL GDI compatibility"),(FrameCap,"Frame rate limiter"),(Vsync,"VSync")};
    /// <summary>
    /// Explicit is true only when location and the predefined flag are both zero, so (0,0) is
    /// explicit and (1,0) or (0,1) is not.
    /// </summary>
    internal static bool Explicit(int location,int predefined)=>location==0&&predefined==0;
    /// <summary>
    /// Rejects a returned count above 100, a total outside 0..100 or a nonzero type. It then reads
    /// one 32-bit word per entry at offset 4112 with a stride of 4100, read as unsigned, and drops
    /// duplicates. A total of 2 reads offsets 4112 and 8212; a total of 0 gives an empty array.
    /// </summary>
    internal static uint[] ParseValues(nint buffer,uint returned){int total=Marshal.ReadInt32(buffer,4),type=Marshal.ReadInt32(buffer,8);if(returned>100||total<0||total>100||type!=0)throw new InvalidDataException("NVIDIA value inventory bounds/type");return Enumerable.Range(0,total).Select(i=>unchecked((uint)Marshal.ReadInt32(buffer,4112+i*4100))).Distinct().ToArray();}
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate nint Query(uint id);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int NoArgs();[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Create(out nint session);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Session(nint session);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Profile(nint session,out nint profile);[UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]delegate int Driver(out uint version,System.Text.StringBuilder branch);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Get(nint session,nint profile,uint id,nint setting);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Values(uint id,ref uint count,nint values);
    /// <summary>
    /// A zero pointer from the query function means the id is not exposed, and this throws with the
    /// id in hex. Otherwise the pointer is wrapped as delegate T.
    /// </summary>
    static T N<T>(uint id,Query q) where T:Delegate{nint p=q(id);if(p==0)throw new NotSupportedException("NVAPI interface "+id.ToString("X8"));return Marshal.GetDelegateForFunctionPointer<T>(p);}
    internal static IReadOnlyList<GpuFeature> Read(string device){
        // Any nonzero status throws. The exception leaves Read only after the finally cleanup has
        // run.
        void Check(int code){if(code!=0)throw new IOException("NVAPI="+code);}
        // The using declaration disposes the library after the try/finally below, so the cleanup
        // calls still have loaded code. session and initialized record which steps the cleanup
        // must undo.
        using var api=new SignedDriverLibrary("nvapi64.dll","NVIDIA");var q=api.Export<Query>("nvapi_QueryInterface");nint session=0;bool initialized=false;
        try{
            // initialized is set only after the first call returns zero, so a failed start skips
            // the closing call.
            Check(N<NoArgs>(22079528,q)());initialized=true;
            Check(N<Create>(110417198,q)(out session));Check(N<Session>(928890219,q)(session));
            Check(N<Profile>(1635516319,q)(session,out var profile));
            var branch=new System.Text.StringBuilder(64);Check(N<Driver>(690399917,q)(out uint version,branch));
            var get=N<Get>(1941930808,q);var values=N<Values>(784572304,q);var features=new List<GpuFeature>();
            foreach(var (id,name) in Settings){
                // Both buffers are allocated for each setting and freed in the finally, even on
                // continue or on a throw.
                nint setting=Marshal.AllocHGlobal(12320),buffer=Marshal.AllocHGlobal(414112);
                try{
                    // Zeroes the setting buffer and writes its leading field before the query.
                    Marshal.Copy(new byte[12320],0,setting,12320);Marshal.WriteInt32(setting,77856);
                    int gs=get(session,profile,id,setting);
                    // A nonzero status, or a nonzero word at offset 4104, records the setting
                    // without a value (Location -1, ValuesStatus int.MinValue, ReadStatus set to
                    // the status). The loop then moves on to the next setting.
                    if(gs!=0||Marshal.ReadInt32(setting,4104)!=0){features.Add(new GpuFeature("NVIDIA",device,version+" / "+branch,"NVAPI current global profile (read only)",name,gs==unchecked((int)0xFFFFFF60)?GpuStage.TooNew:GpuStage.Blocked,null,"GetSetting="+gs+"; DWORD support not established; Automatic writes disabled: independent feature/driver acceptance is incomplete. Controlled physical validation is separate. No tuning or global profile edits.",false,new NvidiaSettingInfo(id,-1,false,false,null,int.MinValue,gs)));continue;}
                    // An out-of-range origin throws and aborts the whole Read, not just this
                    // setting.
                    int location=Marshal.ReadInt32(setting,4108),predefined=Marshal.ReadInt32(setting,4112);if(location is < 0 or > 3||(uint)predefined>1)throw new InvalidDataException("NVIDIA setting origin unavailable");
                    // count starts at 100, the same ceiling ParseValues enforces on the returned
                    // count.
                    Marshal.Copy(new byte[414112],0,buffer,414112);Marshal.WriteInt32(buffer,479648);uint count=100;int vs=values(id,ref count,buffer);
                    // When enumeration fails, Values stays null but the status is still kept.
                    var valueSet=vs==0?ParseValues(buffer,count):null;
                    var info=new NvidiaSettingInfo(id,location,predefined!=0,Explicit(location,predefined),valueSet,vs);
                    // The current value is read from offset 8220, then formatted as unsigned with
                    // the invariant culture.
                    features.Add(new GpuFeature("NVIDIA",device,version+" / "+branch,"NVAPI current global profile (read only)",name,GpuStage.Read,unchecked((uint)Marshal.ReadInt32(setting,8220)).ToString(CultureInfo.InvariantCulture),"GetSetting=0; EnumValues="+vs+"; Automatic writes disabled: independent feature/driver acceptance is incomplete. Controlled physical validation is separate. No tuning or global profile edits.",false,info));
                }finally{Marshal.FreeHGlobal(setting);Marshal.FreeHGlobal(buffer);}
            }
            return features;
        }finally{try{if(session!=0)N<Session>(3671707640,q)(session);}finally{if(initialized)N<NoArgs>(3526090110,q)();}}
    }
}
