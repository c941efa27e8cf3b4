using Microsoft.Win32;

namespace Nuggets.Analytics.Environment
{
    public static class OsVersion
    {
        /// <summary>
        /// Windows' product name from the registry, or the platform's name where there is none (as under Mono).
        /// </summary>
        public static string ProductName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string name = key == null ? null : key.GetValue("ProductName") as string;
                return name ?? System.Environment.OSVersion.Platform.ToString();
            }
        }

        public static string Version()
        {
            return System.Environment.OSVersion.Version.ToString();
        }
    }
}
