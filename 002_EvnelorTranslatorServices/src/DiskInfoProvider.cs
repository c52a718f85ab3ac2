/*
 * Builds a text fingerprint of the physical drive that holds the Windows system folder. It walks
 * WMI from the logical disk to its partitions and on to their drives, and keeps the result for the
 * life of the instance.
 */
using System;
using System.Management;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Fingerprint of the system disk that the program's local files are bound to.
    /// </summary>
    public class DiskInfoProvider
    {
        private string _diskInfo;

        /// <summary>
        /// Read once, as it is asked for on every expiration check.
        /// </summary>
        public string GetSystemDiskInfo()
        {
            // A failed read returns an empty string, which is not null, so it is cached too and
            // never retried.
            return _diskInfo ?? (_diskInfo = ReadSystemDiskInfo());
        }

        private string ReadSystemDiskInfo()
        {
            string retval = string.Empty;

            try
            {
                // The drive letter with its colon, such as C:, which is how Win32_LogicalDisk
                // names its DeviceID.
                var systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DeviceID='" + systemPath + "'"))
                {
                    foreach (ManagementObject entry in searcher.Get())
                    {
                        foreach (ManagementObject partition in entry.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (ManagementObject drive in partition.GetRelated("Win32_DiskDrive"))
                            {
                                // Each matching drive overwrites the value, so with several the
                                // last one is kept.
                                retval = $"{drive["DeviceID"]};{drive["Caption"]};{drive["Caption"]};{drive["PNPDeviceID"]};{drive["SerialNumber"]};{drive["Signature"]}";
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return retval;
        }
    }
}
