// Stand-in for Steam (Steamworks): whether the client is up, and remote storage (Steam Cloud) as
// files in a folder the host names, with a byte quota.
using System;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid { get; set; } = true;
    }

    public static class SteamRemoteStorage
    {
        /// <summary>The cloud's folder; the host sets it.</summary>
        public static string Folder { get; set; } = Path.GetFullPath("cloud");
        public static bool IsCloudEnabledForAccount { get; set; } = true;
        public static bool IsCloudEnabledForApp { get; set; } = true;
        public static ulong QuotaBytes { get; set; } = 100 * 1024 * 1024;
        public static ulong QuotaRemainingBytes
        {
            get
            {
                long used = Directory.Exists(Folder) ? Directory.GetFiles(Folder).Sum(f => new FileInfo(f).Length) : 0;
                return QuotaBytes - Math.Min(QuotaBytes, (ulong)used);
            }
        }

        public static bool FileExists(string name) => File.Exists(Path.Combine(Folder, name));
        public static int FileSize(string name) => FileExists(name) ? (int)new FileInfo(Path.Combine(Folder, name)).Length : 0;
        public static byte[] FileRead(string name) => FileExists(name) ? File.ReadAllBytes(Path.Combine(Folder, name)) : null;

        /// <summary>False when the write would take the folder past its quota.</summary>
        public static bool FileWrite(string name, byte[] data)
        {
            if ((ulong)data.Length > QuotaRemainingBytes + (ulong)FileSize(name)) return false;
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, name), data);
            return true;
        }
    }
}
