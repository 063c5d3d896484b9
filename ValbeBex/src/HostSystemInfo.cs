/*
 * Reads host load and a short hardware description through kernel32 and the registry. Load returns
 * CPU percent together with used and total RAM and disk bytes. The CPU figure comes from the
 * change in system times since the previous call, which is kept in static fields. Load therefore
 * has to be called again and again at an interval, and its first call always reports 0% CPU.
 * Summary builds a three-line text of Windows edition, RAM, CPU vendor, machine type, architecture
 * and CPU name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValbeBex
{
    public static class HostSystemInfo
    {
        /// <summary>
        /// A class, not a struct, so it is passed by reference and GlobalMemoryStatusEx can fill it
        /// in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Auto)]
        private class MemoryStatus
        {
            /// <summary>
            /// The API needs the structure's size in this first field before the call.
            /// </summary>
            public uint Length=(uint)Marshal.SizeOf(typeof(MemoryStatus));
            public uint MemoryLoad;
            public ulong TotalPhysical;
            public ulong AvailablePhysical;
            public ulong TotalPageFile;
            public ulong AvailablePageFile;
            public ulong TotalVirtual;
            public ulong AvailableVirtual;
            public ulong AvailableExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileTime
        {
            public uint Low;
            public uint High;
        }

        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx([In,Out] MemoryStatus status);

        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern bool GetSystemTimes(out FileTime idle,out FileTime kernel,out FileTime user);

        /// <summary>
        /// Totals from the previous Load call. Sharing them across calls means that two callers
        /// polling at once would split the interval between them.
        /// </summary>
        private static ulong previousIdle,previousKernel,previousUser;

        private static ulong Value(FileTime time)
        {
            // Joins the two 32-bit halves of a FILETIME into one 64-bit count of 100-nanosecond
            // ticks.
            return (((ulong)time.High)<<32)|time.Low;
        }

        public static double[] Load(String path)
        {
            double cpu=0;
            FileTime idle,kernel,user;
            if(GetSystemTimes(out idle,out kernel,out user))
            {
                ulong currentIdle=Value(idle),currentKernel=Value(kernel),currentUser=Value(user);
                // Kernel time from GetSystemTimes includes idle time, so busy time is kernel plus
                // user minus idle. Example: deltas of kernel 600, user 400 and idle 700 give
                // system 1000 and busy 300, which is 30%.
                ulong system=currentKernel-previousKernel+currentUser-previousUser,idleDelta=currentIdle-previousIdle;
                // previousKernel is 0 only before the first sample, and then the deltas span all
                // uptime. That case is skipped and the result is clamped to 0–100.
                if(previousKernel>0 && system>0)cpu=Math.Max(0,Math.Min(100,(system-idleDelta)*100.0/system));
                previousIdle=currentIdle;previousKernel=currentKernel;previousUser=currentUser;
            }
            MemoryStatus memory=new MemoryStatus();GlobalMemoryStatusEx(memory);
            DriveInfo drive=new DriveInfo(Path.GetPathRoot(path));
            double ramUsed=memory.TotalPhysical-memory.AvailablePhysical,storageUsed=drive.TotalSize-drive.AvailableFreeSpace;
            // The order is fixed: CPU %, RAM used, RAM total, disk used and disk total, all in
            // bytes, for the drive that holds path.
            return new[]{cpu,ramUsed,memory.TotalPhysical,storageUsed,drive.TotalSize};
        }

        public static String Summary()
        {
            // Environment values are the fallbacks. The registry reads below replace them, and any
            // exception there keeps whatever was already set.
            String edition="Windows",cpuName=(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")??"Unbekannte CPU");
            try
            {
                using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))edition=Convert.ToString(key.GetValue("ProductName"))??edition;
                using(RegistryKey key=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))cpuName=Convert.ToString(key.GetValue("ProcessorNameString"))??cpuName;
            }catch{}
            // AMD is tested before Intel, and a name with neither becomes "CPU".
            String vendor=cpuName.IndexOf("AMD",StringComparison.OrdinalIgnoreCase)>=0?"AMD":cpuName.IndexOf("Intel",StringComparison.OrdinalIgnoreCase)>=0?"Intel":"CPU";
            MemoryStatus memory=new MemoryStatus();
            // Rounded to whole binary gigabytes. For example, 17,058,000,000 bytes is about 15.9
            // and shows as "16 GB RAM".
            String ram=GlobalMemoryStatusEx(memory)?Math.Round(memory.TotalPhysical/1024.0/1024.0/1024.0)+" GB RAM":"RAM unbekannt";
            String type=edition.IndexOf("Server",StringComparison.OrdinalIgnoreCase)>=0?"Server":"PC";
            return edition+"  |  "+ram+"\n"+vendor+" "+type+"  |  "+Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")+"\n"+cpuName.Trim();
        }
    }
}
