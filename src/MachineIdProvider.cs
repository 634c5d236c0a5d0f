using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrasaRio.Services
{
    /// <summary>
    /// Stable machine label for correlating reports. Pseudonymous, not anonymous: 16 hex chars
    /// of SHA256 over machine name + Windows install date. The raw values are never written out.
    /// </summary>
    public static class MachineIdProvider
    {
        private static string? _cached;

        public static string Get()
        {
            if (_cached != null) return _cached;
            string raw;
            try
            {
                // A missing key or value gives "0" and a registry failure gives "fallback"; either
                // way the label stays stable for that machine.
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var install = k?.GetValue("InstallDate")?.ToString() ?? "0";
                raw = Environment.MachineName + "|" + install;
            }
            catch { raw = Environment.MachineName + "|fallback"; }
            // 64 hex characters of SHA256 cut to the first 16. Concurrent first calls compute the
            // same value, so the unsynchronized cache is harmless.
            _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..16];
            return _cached;
        }
    }
}
