// Stand-in for Xamarin.Essentials (the served net10.0 build throws for every platform member):
// just the members the app calls, served by this host. The host sets MainThread.Dispatcher, DeviceInfo
// and AppDataDirectory when it starts; Email writes each message into an outbox folder instead of a mail app
// and prints a line for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>Set by the host to its main-thread dispatcher.</summary>
        public static Action<Action> Dispatcher { get; set; } = action => action();
        /// <summary>Set by the host: whether the calling thread is its main thread.</summary>
        public static Func<bool> IsMainThreadCheck { get; set; } = () => false;

        public static bool IsMainThread => IsMainThreadCheck();

        /// <summary>As Essentials does: runs the action at once on the main thread, else posts it there.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                Dispatcher(action);
        }

        /// <summary>As Essentials does: runs the action on the main thread; the task ends when it has run.</summary>
        public static Task InvokeOnMainThreadAsync(Action action)
        {
            var done = new TaskCompletionSource<bool>();
            BeginInvokeOnMainThread(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;
        DevicePlatform(string name) { _name = name; }
        public static DevicePlatform Unknown { get; } = new DevicePlatform("Unknown");
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform Create(string name) => new DevicePlatform(name);
        public bool Equals(DevicePlatform other) => _name == other._name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name ?? "Unknown";
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    /// <summary>What the host device is; the host fills these in at start.</summary>
    public static class DeviceInfo
    {
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Unknown;
        public static Version Version { get; set; } = new Version(0, 0);
        public static string Name { get; set; } = Environment.MachineName;
    }

    /// <summary>Where the app keeps its files; the host sets it.</summary>
    public static class FileSystem
    {
        public static string AppDataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "SuperWingman");
    }

    /// <summary>Keeps each value in a file of the app's data folder, protected by the folder itself.</summary>
    public static class SecureStorage
    {
        static string PathFor(string key)
        {
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            return Path.Combine(FileSystem.AppDataDirectory, "securestorage", name);
        }

        public static Task<string> GetAsync(string key)
        {
            var path = PathFor(key);
            return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : null);
        }

        public static Task SetAsync(string key, string value)
        {
            var path = PathFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, value);
            return Task.CompletedTask;
        }
    }

    public enum EmailBodyFormat { PlainText, Html }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath) : this(fullPath, null) { }
        public EmailAttachment(string fullPath, string contentType)
        {
            FullPath = fullPath;
            ContentType = contentType;
        }
        public string FullPath { get; }
        public string ContentType { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public EmailBodyFormat BodyFormat { get; set; }
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    /// <summary>Stands in for the mail app: each composed message goes to a folder of the outbox, and one line is printed.</summary>
    public static class Email
    {
        public static string Outbox => Path.Combine(FileSystem.AppDataDirectory, "outbox");

        public static Task ComposeAsync(EmailMessage message)
        {
            var folder = Path.Combine(Outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "message.txt"),
                $"Subject: {message.Subject}\nFormat: {message.BodyFormat}\n");
            foreach (var attachment in message.Attachments)
                File.Copy(attachment.FullPath, Path.Combine(folder, Path.GetFileName(attachment.FullPath)), true);
            Console.WriteLine($"email: \"{message.Subject}\" with {string.Join(", ", message.Attachments.ConvertAll(a => Path.GetFileName(a.FullPath)))} in {folder}");
            return Task.CompletedTask;
        }
    }
}
