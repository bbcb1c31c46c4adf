/*
 * Collects CPU, video adapter and computer-system details from WMI once, in the static
 * constructor, and exposes them as public static fields. Each query uses only the first instance
 * it returns. Every property read has its own catch for ManagementException, so a missing property
 * leaves just that field at its default while the others still fill. Any other failure, such as an
 * empty result making First throw, is logged by the outer catch and skips the queries after it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Reflection;
using JaldeNia;

namespace UHWID
{
    static class HardwareInfo
    {
        public static string Manufacturer = "";
        public static string CpuId = "";
        public static string CpuName = "";
        public static UInt32 CpuMaxSpeed = 0;
        public static UInt32 CpuCores = 0;
        public static UInt32 TotalPhysicalMemoryMB = 0;
        public static string VideocardName = "";
        public static UInt32 VideocardRamMB = 0;
        public static string VideocardResolution = "";

        static HardwareInfo()
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                using (var mosProcessor = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    var moCpu = mosProcessor.Get().Cast<ManagementObject>().First();

                    try { CpuId = (string)moCpu["ProcessorId"]; } catch (ManagementException) { }
                    try { CpuName = (string)moCpu["Name"]; } catch (ManagementException) { }
                    try { CpuMaxSpeed = (UInt32)moCpu["MaxClockSpeed"]; } catch (ManagementException) { }
                    // The core count is the larger of NumberOfCores and NumberOfEnabledCore; if
                    // either read throws ManagementException, CpuCores stays 0.
                    try { CpuCores = Math.Max((UInt32)moCpu["NumberOfCores"], (UInt32)moCpu["NumberOfEnabledCore"]); } catch (ManagementException) { }
                }

                using (var mosVideoController = new ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    var moVideoController = mosVideoController.Get().Cast<ManagementObject>().First();

                    try { VideocardName = (string)moVideoController["Name"]; } catch (ManagementException) { }
                    // AdapterRAM in bytes is divided by 1048576 (1024*1024) and rounded to
                    // megabytes, for example 4294967296 bytes gives 4096.
                    try { VideocardRamMB = (UInt32)(Math.Round(Convert.ToDouble(moVideoController["AdapterRAM"]) / 1048576)); } catch (ManagementException) { }
                    try { VideocardResolution = (string)moVideoController["VideoModeDescription"]; } catch (ManagementException) { }
                }

                using (var mosComputerSystem = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
                {
                    var moComputerSystem = mosComputerSystem.Get().Cast<ManagementObject>().First();

                    // The same byte-to-megabyte rounding applies, so 17179869184 bytes of RAM
                    // becomes 16384.
                    try { TotalPhysicalMemoryMB = (UInt32)(Math.Round(Convert.ToDouble(moComputerSystem["TotalPhysicalMemory"]) / 1048576)); } catch (ManagementException) { }
                    try { Manufacturer = (string)moComputerSystem["Manufacturer"]; } catch (ManagementException) { }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
