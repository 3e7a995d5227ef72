// Stand-in for Xamarin.Essentials' device code on the stand-in phone (stubs/Device): the members the app calls,
// doing the real work on this machine. The phone sets AppDataDirectory and flips NetworkAccess.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown = 0, None = 1, Internet = 4 }

    public enum ConnectionProfile { Unknown = 0 }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles) => NetworkAccess = access;

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        static NetworkAccess access = NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        // The phone's network switch.
        public static NetworkAccess NetworkAccess
        {
            get => access;
            // Xamarin.Essentials gives NetworkAccess no setter; here every assignment raises
            // ConnectivityChanged, even when the value is unchanged, and the event arguments carry
            // no connection profiles.
            set
            {
                access = value;
                ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(value, null));
            }
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// Settable here, unlike Xamarin.Essentials, where the platform fixes the app's data
        /// folder.
        /// </summary>
        public static string AppDataDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RenraLio");

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;
    }

    // Kept as "key<TAB>value" lines in the phone's data folder, so the next start sees them.
    public static class Preferences
    {
        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.txt");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '\t' }, 2)).ToDictionary(p => p[0], p => p[1])
            : new Dictionary<string, string>();

        static void Save(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(FileSystem.AppDataDirectory);
            File.WriteAllLines(FilePath, values.Select(p => p.Key + "\t" + p.Value));
        }

        public static string Get(string key, string defaultValue) => Load().TryGetValue(key, out var value) ? value : defaultValue;

        public static bool ContainsKey(string key) => Load().ContainsKey(key);

        public static void Set(string key, string value)
        {
            var values = Load();
            values[key] = value;
            Save(values);
        }

        public static void Clear() => Save(new Dictionary<string, string>());
    }

    public class FileBase
    {
        public FileBase(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    // The phone has no other apps: it prints what it would hand to them.
    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("OPENED " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(OpenFileRequest request)
        {
            Console.WriteLine("OPENED " + request.File.FullPath + " (" + new FileInfo(request.File.FullPath).Length + " bytes)");
            return Task.CompletedTask;
        }
    }
}
