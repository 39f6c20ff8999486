// Part of the Host, the stand-in for the WinUI head and WebView2 that starts the till on this machine.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace GarmeTo.POS.Host;

// The platform's part, which the WinUI head supplies on Windows: the app's IPlatformApplication,
// its dispatcher, its Application handler (Quit), and the MAUI Essentials the app calls, whose
// net10.0 builds throw. No person sits at this machine: Share drops files into <data>/shared,
// and FilePicker takes the newest file there (or in the folder GARMETO_POS_PICK_DIR names).

sealed class HeadlessPlatformApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application => application;
}

/// <summary>Runs everything inline: Blazor's renderer already serializes a circuit's work.</summary>
sealed class InlineDispatcherProvider : IDispatcherProvider
{
    static readonly InlineDispatcher Instance = new();
    public IDispatcher? GetForCurrentThread() => Instance;

    sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}

/// <summary>The App's handler: Application.Quit invokes its "Terminate" command (ApplicationHandler.TerminateCommandKey,
/// internal), which stops the host.</summary>
sealed class HeadlessApplicationHandler(IMauiContext context, Action terminate) : IElementHandler
{
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext => context;
    public void SetMauiContext(IMauiContext mauiContext) { }
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { if (command == "Terminate") terminate(); }
    public void DisconnectHandler() => VirtualView = null;
}

/// <summary>Ctrl+C and SIGTERM are this machine's close button: they ask the till window to close, and the
/// host stops only when nothing cancels that (in till mode the app asks for a manager first).</summary>
sealed class WindowCloseLifetime(Microsoft.UI.Windowing.AppWindow window, IHostApplicationLifetime lifetime) : IHostLifetime, IDisposable
{
    private readonly List<PosixSignalRegistration> _signals = new();

    public Task WaitForStartAsync(CancellationToken cancellationToken)
    {
        foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
            _signals.Add(PosixSignalRegistration.Create(signal, context =>
            {
                context.Cancel = true;
                if (window.RequestClose()) lifetime.StopApplication();
            }));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public void Dispose() => _signals.ForEach(s => s.Dispose());
}

static class HeadlessEssentials
{
    public static string SharedFolder = "";

    /// <summary>Installs the implementations through MAUI's internal Set* hooks.</summary>
    public static void Install(string dataFolder)
    {
        SharedFolder = Path.Combine(dataFolder, "shared");
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataFolder, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataFolder));
        Set(typeof(FilePicker), "SetDefault", new FolderFilePicker());
        Set(typeof(Share), "SetDefault", new FolderShare());
    }

    static void Set(Type type, string hook, object implementation) =>
        type.GetMethod(hook, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>Preferences kept in one JSON file: shared name → key → value.</summary>
    sealed class JsonPreferences(string path) : IPreferences
    {
        readonly object _gate = new();

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_gate) return Load().TryGetValue(sharedName ?? "", out var s) && s.ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null) => Change(sharedName, s => s.Remove(key));
        public void Clear(string? sharedName = null) => Change(sharedName, s => s.Clear());

        public void Set<T>(string key, T value, string? sharedName = null) => Change(sharedName, s =>
        {
            if (value is null) s.Remove(key);
            else s[key] = JsonSerializer.SerializeToElement(value);
        });

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_gate)
                return Load().TryGetValue(sharedName ?? "", out var s) && s.TryGetValue(key, out var v)
                    ? v.Deserialize<T>()! : defaultValue;
        }

        Dictionary<string, Dictionary<string, JsonElement>> Load() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path))!
            : new();

        void Change(string? sharedName, Action<Dictionary<string, JsonElement>> edit)
        {
            lock (_gate)
            {
                var all = Load();
                if (!all.TryGetValue(sharedName ?? "", out var s)) all[sharedName ?? ""] = s = new();
                edit(s);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }
    }

    /// <summary>App package files are the app's Resources/Raw, copied beside the build.</summary>
    sealed class HostFileSystem(string dataFolder) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(dataFolder, "cache");
        public string AppDataDirectory => dataFolder;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
        static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename);
    }

    sealed class FolderShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException();
        public Task RequestAsync(ShareFileRequest request) { Copy(request.File!); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest request) { request.Files!.ForEach(Copy); return Task.CompletedTask; }

        static void Copy(ShareFile file)
        {
            Directory.CreateDirectory(SharedFolder);
            File.Copy(file.FullPath, Path.Combine(SharedFolder, Path.GetFileName(file.FullPath)), true);
        }
    }

    sealed class FolderFilePicker : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var folder = Environment.GetEnvironmentVariable("GARMETO_POS_PICK_DIR") is { Length: > 0 } d ? d : SharedFolder;
            var newest = Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;
            return Task.FromResult(newest is null ? null : new FileResult(newest.FullName));
        }

        public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
            await PickAsync(options) is { } file ? [file] : [];
    }
}
