using System;
using System.Security.Cryptography;
using System.Text;

namespace UHWID
{
    /// <summary>
    /// A hash of the OS installation's identity, computed once on first use of the class.
    /// </summary>
    public static class WindowsId
    {
        public static string OSHash { get; private set; }

        static WindowsId()
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.OSVersion.VersionString + Environment.MachineName));
                OSHash = BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
