/*
 * Reads the volume serial number of a logical disk from WMI, using the first ready drive when no
 * letter is given; the public overload always takes that path.
 */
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
                // With no letter given, the root of the first drive reporting IsReady is used, so
                // the result follows the drive enumeration order.
                if (String.IsNullOrEmpty(diskLetter))
                {
                    var drives = DriveInfo.GetDrives();

                    foreach (var disk in drives)
                    {
                        if (disk.IsReady)
                        {
                            diskLetter = disk.RootDirectory.ToString();
                            break;
                        }
                    }
                }

                // A root such as C:\ is trimmed to C, because the WMI key below appends its own
                // colon to form deviceid="C:".
                if (!String.IsNullOrEmpty(diskLetter) && diskLetter.EndsWith(":\\"))
                {
                    // C:\ -> C
                    diskLetter = diskLetter.Substring(0, diskLetter.Length - 2);
                }

                using var logicalDisk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + diskLetter + ":\"");
                logicalDisk.Get();
                var serialNumber = logicalDisk["VolumeSerialNumber"].ToString();

                return serialNumber;
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            // Reached only after an exception has been logged, so callers get this fixed text
            // instead of a serial.
            return "UnknowId";
        }
    }
}
