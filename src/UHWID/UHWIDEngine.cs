/*
 * Builds two machine identifiers once, in the static constructor: SimpleUid joins the disk serial
 * and the CPU id, and AdvancedUid appends the WindowsId hash to that.
 */
using System;
using System.Reflection;
using JaldeNia;

namespace UHWID
{
    public static class UHWIDEngine
    {
        public static string SimpleUid { get; private set; }
        public static string AdvancedUid { get; private set; }

        static UHWIDEngine()
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());

            try
            {
                var diskId = DiskId.GetDiskId();

                var cpuId = HardwareInfo.CpuId;

                var winId = WindowsId.OSHash;

                SimpleUid = diskId + cpuId;
                AdvancedUid = SimpleUid + winId;
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);

                // If an exception reaches here, both identifiers get fixed fallback text instead
                // of staying null.
                SimpleUid = "Unknow SimpleUid";
                AdvancedUid = "Unknow AdvancedUid";
            }
        }
    }
}
