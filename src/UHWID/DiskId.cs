using System;
using System.IO;
using System.Management;
using System.Reflection;
using JaldeNia;

namespace UHWID
{
    class DiskId
    {
        public static string GetDiskId()
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod());

            return GetDiskId("");
        }

        static string GetDiskId(string diskLetter)
        {
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), diskLetter);

            try
            {
                // With no letter given, the first drive that is ready is used.
                if (String.IsNullOrEmpty(diskLetter))
                {
                    var driveInfo = DriveInfo.GetDrives();

                    foreach (var disk in driveInfo)
                    {
                        if (disk.IsReady)
                        {
                            diskLetter = disk.RootDirectory.ToString();
                            break;
                        }
                    }
                }

                // Strips ":\" from a root path, because the device ID below adds the colon itself.
                if (!String.IsNullOrEmpty(diskLetter) && diskLetter.EndsWith(":\\"))
                {
                    // C:\ -> C
                    diskLetter = diskLetter.Substring(0, diskLetter.Length - 2);
                }

                // Builds the path win32_logicaldisk.deviceid="C:". Get() loads its properties
                // before the indexer is read.
                using var disk1 = new ManagementObject(@"win32_logicaldisk.deviceid=""" + diskLetter + ":\"");
                disk1.Get();
                var ret = disk1["VolumeSerialNumber"].ToString();
                disk1.Dispose();

                return ret;
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            // Returned whenever any step above throws.
            return "UnknowId";
        }
    }
}
