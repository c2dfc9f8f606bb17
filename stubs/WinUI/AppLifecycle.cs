// Stand-in for the Windows App SDK's app lifecycle and the WinRT activation and storage types that
// App.xaml.cs and CrashLog use. Single instance is real: the instance that owns a key listens on a
// local socket in the app's folder, and a later launch sends its files there.
using System.Net.Sockets;
using System.Text;
using Windows.ApplicationModel.Activation;
using Windows.Storage;

namespace Microsoft.Windows.AppLifecycle
{
    public enum ExtendedActivationKind { Launch, File }

    public sealed class AppActivationArguments
    {
        public ExtendedActivationKind Kind { get; private init; }
        public object? Data { get; private init; }

        /// <summary>Paths make a file activation, as Windows gives for "open with"; none a plain launch.</summary>
        internal static AppActivationArguments For(IEnumerable<string> paths)
        {
            var files = paths.Select(p => (IStorageItem)new StorageFile(Path.GetFullPath(p))).ToList();
            return files.Count == 0 ? new() : new() { Kind = ExtendedActivationKind.File, Data = new FileActivation(files) };
        }
    }

    public sealed class AppInstance
    {
        private static readonly AppInstance Current = new() { IsCurrent = true };
        /// <summary>For another process: the open connection to the instance that holds the key.</summary>
        private Socket? _running;

        public bool IsCurrent { get; private init; }
        public event EventHandler<AppActivationArguments>? Activated;

        public static AppInstance GetCurrent() => Current;

        public AppActivationArguments GetActivatedEventArgs() => AppActivationArguments.For(Environment.GetCommandLineArgs().Skip(1));

        /// <summary>This process when it could take the key, else the running instance that holds it.</summary>
        public static AppInstance FindOrRegisterForKey(string key)
        {
            var path = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, key + ".sock");
            var endpoint = new UnixDomainSocketEndPoint(path);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { listener.Bind(endpoint); }
            catch (SocketException)
            {
                var running = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    running.Connect(endpoint);
                    listener.Dispose();
                    return new AppInstance { _running = running };
                }
                catch (SocketException) { running.Dispose(); /* left behind by an instance that ended */ }
                File.Delete(path);
                listener.Bind(endpoint);
            }
            listener.Listen();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptAsync();
                    using var reader = new StreamReader(new NetworkStream(client), Encoding.UTF8);
                    // A process that found the key taken and did not redirect sends nothing.
                    var text = await reader.ReadToEndAsync();
                    if (text.Length > 0) Current.Activated?.Invoke(Current, AppActivationArguments.For(text.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
                }
            });
            return Current;
        }

        public async Task RedirectActivationToAsync(AppActivationArguments args)
        {
            var files = (args.Data as IFileActivatedEventArgs)?.Files.Select(f => f.Path + "\n") ?? [];
            await _running!.SendAsync(Encoding.UTF8.GetBytes(string.Concat(files) + "\n"));
            _running.Shutdown(SocketShutdown.Send);
        }
    }

    internal sealed record FileActivation(IReadOnlyList<IStorageItem> Files) : IFileActivatedEventArgs;
}

namespace Windows.ApplicationModel.Activation
{
    public interface IFileActivatedEventArgs
    {
        IReadOnlyList<IStorageItem> Files { get; }
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
    }

    public sealed record StorageFile(string Path) : IStorageItem;

    public sealed record StorageFolder(string Path) : IStorageItem;

    /// <summary>The app's own folder on this machine: Zipport under the user's local data folder.</summary>
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new();

        public StorageFolder LocalCacheFolder { get; } = new(Directory.CreateDirectory(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Zipport")).FullName);
    }
}
