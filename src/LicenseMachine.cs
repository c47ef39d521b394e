/*
 * This machine's code: the operating system's own machine identifier (MachineGuid on Windows,
 * machine-id on Linux) hashed together with LicenseConst.DeviceSalt into a short code that a user
 * can read out, such as 1A2B-3C4D-5E6F-7A8B.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ICNetHotTool
{
    public static class LicenseMachine
    {
        public static string GetMachineCode()
        {
            string id = ReadMachineId();
            if (string.IsNullOrEmpty(id))
            {
                throw new InvalidOperationException("无法读取本机机器码，请以普通方式重新启动工具后再试。");
            }
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(LicenseConst.DeviceSalt + id.Trim().ToUpperInvariant()));
            }
            var code = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    code.Append('-');
                }
                code.Append(hash[i].ToString("X2"));
            }
            return code.ToString();
        }

        private static string ReadMachineId()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path).Trim();
                    if (text.Length > 0)
                    {
                        return text;
                    }
                }
            }
            return null;
        }
    }
}
