/*
 * Per-vendor inspectors that first look for a display adapter by PCI vendor ID and return a single
 * Unsupported row when none is found. NVIDIA passes the joined captions to
 * NvidiaSettingsCatalog.Read. AMD and Intel load their signed runtime DLL, initialize it, read
 * state and shut it down in finally blocks. The AMD path walks interface tables through Slot to
 * read GPU type and Anti-Lag and Chill state, while the Intel path only counts devices; neither
 * calls a setter.
 */
using System.Collections; using System.Linq; using System.Runtime.InteropServices; using System.Text; namespace PCOptimizer;
internal sealed class NvidiaAdapter:IGpuAdapter{public string Vendor=>"NVIDIA";public IReadOnlyList<GpuFeature> Inspect(){var gpus=GpuAdapters.Devices("VEN_10DE"); if(gpus.Length==0)return [new GpuFeature(Vendor,"None","—","NVAPI DRS","Device",GpuStage.Unsupported,null,"No NVIDIA device detected")]; return NvidiaSettingsCatalog.Read(string.Join(" + ",gpus.Select(x=>x.Caption)));}}
internal sealed class AmdAdapter:IGpuAdapter{public string Vendor=>"AMD";
 /// <summary>
 /// Cdecl delegates are plain DLL exports; the StdCall ones are interface methods that take the
 /// object pointer as their first argument.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int Version(out ulong version);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int Init(ulong version,out IntPtr system);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int GetObject(IntPtr self,out IntPtr value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate uint Size(IntPtr self);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int At(IntPtr self,uint index,out IntPtr value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int TypeValue(IntPtr self,out int value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int Feature(IntPtr self,IntPtr gpu,out IntPtr value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int Flag(IntPtr self,out byte value);
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]internal delegate int Release(IntPtr self);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int Terminate();
 /// <summary>
 /// Slot reads the object's table pointer, then the function pointer at index times pointer size;
 /// e.g. index 3 on 64-bit sits at byte offset 24. Drop calls slot 1 as Release and skips null
 /// pointers.
 /// </summary>
 internal static T Slot<T>(IntPtr obj,int index)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj),index*IntPtr.Size));internal static void Drop(IntPtr obj){if(obj!=IntPtr.Zero)Slot<Release>(obj,1)(obj);}
 public IReadOnlyList<GpuFeature> Inspect(){var gpus=GpuAdapters.Devices("VEN_1002"); if(gpus.Length==0)return [new GpuFeature(Vendor,"None","—","ADLX","Device",GpuStage.Unsupported,null,"No AMD device detected")]; using var lib=new SignedDriverLibrary("amdadlx64.dll","Advanced Micro Devices");
  // Order matters: query the version, initialize with it, then fetch the GPU list (slot 1) and the
  // 3D settings manager (slot 7). A manager failure becomes an Unsupported row, not an exception,
  // and a count above 32 throws. A feature reads only if status is 0, the interface is non-null,
  // supported is nonzero and the enabled read succeeds; short-circuiting leaves the later flags at
  // 0. Releases run innermost first, and ADLXTerminate runs before the using statement frees the
  // library.
  Check(lib.Export<Version>("ADLXQueryFullVersion")(out ulong version));Check(lib.Export<Init>("ADLXInitialize")(version,out IntPtr system));IntPtr gpuList=IntPtr.Zero,manager=IntPtr.Zero;try{Check(Slot<GetObject>(system,1)(system,out gpuList));int feature=Slot<GetObject>(system,7)(system,out manager);var results=new List<GpuFeature>{new(Vendor,string.Join(" + ",gpus.Select(g=>g.Caption)),string.Join(" / ",gpus.Select(g=>g.Driver)),"ADLX","Runtime",GpuStage.Read,version.ToString("X16"),"Runtime initialized; settings not changed")}; if(feature!=0||manager==IntPtr.Zero){results.Add(new GpuFeature(Vendor,"AMD","—","ADLX","3D services",GpuStage.Unsupported,null,"API status "+feature));return results;}uint count=Slot<Size>(gpuList,3)(gpuList);if(count>32)throw new InvalidDataException("ADLX GPU count exceeds bound");for(uint index=0;index<count;index++){IntPtr gpu;Check(Slot<At>(gpuList,11)(gpuList,index,out gpu));try{int gpuTypeStatus;int type;gpuTypeStatus=Slot<TypeValue>(gpu,5)(gpu,out type);results.Add(new GpuFeature(Vendor,"ADLX GPU index "+index,string.Join(" / ",gpus.Select(g=>g.Driver)),"ADLX","GPU type",gpuTypeStatus==0?GpuStage.Read:GpuStage.Failed,gpuTypeStatus==0?type switch{1=>"Integrated",2=>"Discrete",_=>"Unknown"}:null,"ADLX Type status "+gpuTypeStatus));foreach(var item in new[]{(3,"Anti-Lag"),(4,"Chill")}){IntPtr value=IntPtr.Zero;try{int status=Slot<Feature>(manager,item.Item1)(manager,gpu,out value);byte supported=0,enabled=0;bool verified=status==0&&value!=IntPtr.Zero&&Slot<Flag>(value,3)(value,out supported)==0&&supported!=0&&Slot<Flag>(value,4)(value,out enabled)==0;results.Add(new GpuFeature(Vendor,"ADLX GPU index "+index,string.Join(" / ",gpus.Select(g=>g.Driver)),"ADLX",item.Item2,verified?GpuStage.Read:GpuStage.Failed,verified?enabled!=0?"Enabled":"Disabled":null,"API status "+status+"; supported="+supported+"; Automatic writes disabled: independent feature/driver acceptance is incomplete. Controlled physical validation is separate. No tuning or global profile edits."));}finally{Drop(value);}}}finally{Drop(gpu);}}return results;}finally{Drop(manager);Drop(gpuList);lib.Export<Terminate>("ADLXTerminate")();}}
 /// <summary>
 /// GpuAdapters.Inspect catches the thrown exception and records it as a Failed row for this
 /// vendor.
 /// </summary>
 internal static void Check(int code){if(code!=0)throw new InvalidOperationException("ADLX status "+code);}
}
internal sealed class IntelAdapter:IGpuAdapter{public string Vendor=>"Intel";
 /// <summary>
 /// Sequential layout must match the native init argument struct; Size carries its marshaled size.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct InitArgs{public uint Size;public byte Version;public uint AppVersion;public uint Flags;public uint SupportedVersion;public Guid ApplicationUid;}
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint Init(ref InitArgs args,out IntPtr handle);
 /// <summary>
 /// Inspect passes a null devices pointer and reports only the count that comes back.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint Enumerate(IntPtr handle,ref uint count,IntPtr devices);
 [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate uint Close(IntPtr handle);
 /// <summary>
 /// Returns before ControlLib.dll is loaded when no Intel adapter exists.
 /// </summary>
 public IReadOnlyList<GpuFeature> Inspect(){var gpus=GpuAdapters.Devices("VEN_8086");if(gpus.Length==0)return [new GpuFeature(Vendor,"None","—","IGCL","3D profile controls",GpuStage.Unsupported,null,"No Intel GPU detected; IGCL not loaded")];using var lib=new SignedDriverLibrary("ControlLib.dll","Intel");
  // AppVersion packs 1 into the high and low 16 bits (65537). An init failure throws outside the
  // try, so ctlClose runs only after a successful init. The enumeration row holds the device
  // count; the 3D profile row is Unsupported on every path.
  var init=new InitArgs{Size=(uint)Marshal.SizeOf<InitArgs>(),AppVersion=(1<<16)|1,Flags=0};uint status=lib.Export<Init>("ctlInit")(ref init,out IntPtr handle);if(status!=0)throw new NotSupportedException("IGCL initialization status 0x"+status.ToString("X"));try{uint count=0;status=lib.Export<Enumerate>("ctlEnumerateDevices")(handle,ref count,IntPtr.Zero);return [new GpuFeature(Vendor,string.Join(" + ",gpus.Select(g=>g.Caption)),string.Join(" / ",gpus.Select(g=>g.Driver)),"IGCL","Adapter enumeration",status==0?GpuStage.Read:GpuStage.Failed,status==0?count.ToString():null,"ctlEnumerateDevices status 0x"+status.ToString("X")),new GpuFeature(Vendor,"Intel","—","IGCL","3D profile controls",GpuStage.Unsupported,null,"Setting reads/writes not validated on Intel hardware; Automatic writes disabled: independent feature/driver acceptance is incomplete. Controlled physical validation is separate. No tuning or global profile edits.")];}finally{lib.Export<Close>("ctlClose")(handle);}}
}
