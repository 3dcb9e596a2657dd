// Stand-in for Xamarin.Essentials' DeviceInfo: Xamarin.Essentials' build throws off a device, so the
// device facts are read from this machine.
using System;
using System.IO;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Manufacturer => Read("/sys/class/dmi/id/sys_vendor");
        public static string Model => Read("/sys/class/dmi/id/product_name");
        public static string VersionString => Environment.OSVersion.VersionString;
        public static PlatformID Platform => Environment.OSVersion.Platform;
        public static string Idiom => "Desktop";
        public static string DeviceType => Read("/proc/cpuinfo").Contains("hypervisor") ? "Virtual" : "Physical";

        static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (Exception) { return "Unknown"; }
        }
    }
}
