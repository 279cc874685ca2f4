/*
 * Builds a one-line-per-GPU text report of temperature, utilization and memory use from NVML.
 * Describe tries two candidate library paths in order and skips any that are missing or fail the
 * Authenticode check. It loads the first usable one, resolves every export up front and reports at
 * most 16 devices. Any field whose call fails shows the unmeasured marker instead of a value.
 * Shutdown runs only after a successful init, and the library is freed on every exit from the try.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PCOptimizer;

internal static class NvidiaTelemetry {
    /// <summary>
    /// Sequential layout keeps the fields in native order, so the out parameters fill them
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]struct Usage{internal uint Gpu,Memory;}
    [StructLayout(LayoutKind.Sequential)]struct MemoryInfo{internal ulong Total,Free,Used;}
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Shutdown();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Count(out uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Handle(uint index,out nint device);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]delegate int Name(nint device,StringBuilder name,uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Temperature(nint device,uint sensor,out uint degrees);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Utilization(nint device,out Usage usage);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int Memory(nint device,out MemoryInfo info);
    internal static string Describe(){
        string sys=Environment.GetFolderPath(Environment.SpecialFolder.System);string pf=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Case-insensitive Distinct stops the same file from being tried twice when both paths
        // resolve to one location.
        foreach(string path in new[]{Path.Combine(sys,"nvml.dll"),Path.Combine(pf,"NVIDIA Corporation","NVSMI","nvml.dll")}.Distinct(StringComparer.OrdinalIgnoreCase)){if(!File.Exists(path))continue;
            // An exception during the signature check counts as a failed check and moves on to the
            // next candidate.
            try{if(!Authenticode.Valid(path))continue;}catch{continue;}
            nint lib=0;bool initialized=false;Shutdown? shutdown=null;
            try{
                lib=NativeLibrary.Load(path);
                // If any export is missing, Get throws. The generic catch then returns the
                // unavailable message, and finally frees the library.
                var init=Get<Init>("nvmlInit_v2",lib);shutdown=Get<Shutdown>("nvmlShutdown",lib);var count=Get<Count>("nvmlDeviceGetCount_v2",lib);var handle=Get<Handle>("nvmlDeviceGetHandleByIndex_v2",lib);var name=Get<Name>("nvmlDeviceGetName",lib);var temp=Get<Temperature>("nvmlDeviceGetTemperature",lib);var use=Get<Utilization>("nvmlDeviceGetUtilizationRates",lib);var memory=Get<Memory>("nvmlDeviceGetMemoryInfo",lib);
                // A failed count or a count of zero returns early, and finally still calls
                // shutdown because init succeeded.
                int init_code=init();if(init_code!=0)return "NVIDIA NVML: Ölçülemedi (başlatma kodu "+init_code+").";initialized=true;if(count(out uint c)!=0||c==0)return "NVIDIA NVML: Desteklenen GPU bulunamadı.";
                var lines=new List<string>();
                // Reads sensor 0 and passes the name buffer's capacity as its size. Memory bytes
                // are divided by 1024 and then 1048576, giving GiB: 8589934592 bytes shows as
                // 8.00.
                for(uint i=0;i<Math.Min(c,16);i++){if(handle(i,out nint dev)!=0){lines.Add("NVIDIA GPU "+i+": Ölçülemedi.");continue;}var n=new StringBuilder(96);string gpu=name(dev,n,(uint)n.Capacity)==0?n.ToString():"NVIDIA GPU "+i;string t=temp(dev,0,out uint deg)==0?deg+" °C":"Ölçülemedi";string u2=use(dev,out Usage usage)==0?usage.Gpu+"%":"Ölçülemedi";string m=memory(dev,out MemoryInfo info)==0?$"{info.Used/1024.0/1048576.0:F2}/{info.Total/1024.0/1048576.0:F2} GB":"Ölçülemedi";lines.Add($"NVIDIA NVML {gpu}: GPU sıcaklığı {t}; GPU kullanımı {u2}; VRAM {m} (anlık sürücü ölçümü).");}
                return string.Join(Environment.NewLine,lines);
            }
            catch(Exception){return "NVIDIA NVML: Ölçülemedi (sürücü API kullanılamıyor).";}
            finally{if(initialized&&shutdown!=null)shutdown();if(lib!=0)NativeLibrary.Free(lib);}
        }
        // Reached only when no candidate both exists and passes the signature check, because a
        // loaded candidate always returns inside the loop.
        return "NVIDIA NVML: İmzalı sürücü kitaplığı bulunamadı veya desteklenmiyor.";
    }
    /// <summary>
    /// NativeLibrary.GetExport throws when the named export is absent.
    /// </summary>
    static T Get<T>(string name,nint lib) where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib,name));
}
