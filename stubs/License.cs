// Stand-in for the maker's licence subsystem: its licence format and licence server can't be had
// here. Machine facts are read from this machine; a licence is always refused.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.License
{
    public class MachineInfo
    {
        public static string LicenseFileFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELDEBEX.lic");

        public string GetMachineStringFull()
        {
            return $"{Environment.MachineName}|{Environment.OSVersion}|{Environment.ProcessorCount}";
        }

        public string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => a.Length > 0);
        }

        public string GetActivationCode()
        {
            using var sha = SHA1.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(GetMachineStringFull())).Take(10).Select(b => b.ToString("X2")));
        }
    }

    /// <summary>
    /// Records one machine fact in the file {name}.{kind} beside the program.
    /// </summary>
    public class MachineInfoDao
    {
        private readonly string _name;

        public MachineInfoDao(string name)
        {
            _name = name;
        }

        public void Add(string value)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{_name}.{GetType().Name}"), value);
        }
    }

    public class MacAddressDao : MachineInfoDao
    {
        public MacAddressDao(string name) : base(name) { }
    }

    public class LicenseFileItem
    {
        public int UserUpperLimit { get; set; }
    }

    public interface ILicenseFile
    {
        LicenseFileItem LicenseFileItem { get; }
        void LoadLicense(string file);
    }

    public class LicenseFile : ILicenseFile
    {
        public LicenseFileItem LicenseFileItem { get; private set; }

        public void LoadLicense(string file)
        {
            throw new InvalidOperationException($"The licence {file} can't be verified: the licence format is not available.");
        }
    }

    public interface IClientLicenseManager { }

    public class ClientLicenseManager : IClientLicenseManager { }

    public class Monitor
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(Monitor));

        public static Monitor InstanceOf(ILicenseFile licenseFile, IClientLicenseManager manager)
        {
            return new Monitor();
        }

        public void StartMonitor()
        {
            Logger.LogInformation("Licence monitor started");
        }
    }

    public enum ServerFeatureType
    {
        IVKioskClient
    }

    public interface ILicenseProxy
    {
        bool HasLicense(ServerFeatureType feature);
    }

    public class LicenseProxy : ILicenseProxy
    {
        public bool HasLicense(ServerFeatureType feature) => false;
    }
}
