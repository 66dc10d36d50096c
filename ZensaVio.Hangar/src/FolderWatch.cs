using System.Collections.Concurrent;

namespace ZensaVio.Hangar;

/// <summary>
/// Reports when an add-on folder changes, so the hangar can read it again - without being asked.
/// </summary>
/// <remarks>
/// A change is reported after it has stayed quiet for a while, not as each file is made. Writing one package is
/// hundreds of file events, and reading the folder per event walks it many times over for what the user sees as
/// one change.
/// </remarks>
public sealed class FolderWatch : IDisposable
{
    /// <summary>
    /// The timer ticks every second, so a change is reported between four and five seconds after
    /// its last event.
    /// </summary>
    public static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(4);

    public event Action<IReadOnlyList<string>>? Settled;
    public event Action? Overflowed;

    private readonly object _gate = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Each entry is a folder path mapped to the time of its latest event. Folder names are
    /// compared without case.
    /// </summary>
    private readonly Dictionary<string, DateTime> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// DateTime.MinValue stands for "no overflow pending".
    /// </summary>
    private DateTime _overflowAt = DateTime.MinValue;
    private string _key = "";

    public FolderWatch() =>
        _timer = new System.Threading.Timer(_ => Tick(), null, Timeout.Infinite, Timeout.Infinite);

    /// <summary>The folders currently watched.</summary>
    public string Key
    {
        get { lock (_gate) { return _key; } }
    }

    /// <summary>
    /// The order has to be decided in one place, and a folder named twice is counted once: a folder watched twice
    /// raises every change twice.
    /// </summary>
    public static string KeyOf(IEnumerable<string> folders) =>
        string.Join("|", folders.Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            // Whether each folder exists is part of the key, so one that appears later changes it.
            .Select(d => (Directory.Exists(d) ? "+" : "-") + d));

    /// <summary>
    /// Watches the given folders, stopping whatever was watched before.
    /// One that does not exist is not watched.
    /// </summary>
    public int Watch(IEnumerable<string> folders)
    {
        // Watched under the folder's real path, while changes are reported under the name given here.
        var separate = folders.Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string key = KeyOf(separate);
        lock (_gate)
        {
            // If the same folders still exist or are still missing, the existing watchers are kept
            // and nothing is reset.
            if (key == _key)
            {
                return _watchers.Count;
            }
            // Stopping clears the pending changes too, because they belonged to the old set of
            // folders.
            Stop();
            _key = key;
            foreach (string folder in separate)
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                try
                {
                    var watcher = new FileSystemWatcher(Junction.Resolve(folder))
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                            | NotifyFilters.Size | NotifyFilters.LastWrite,
                        InternalBufferSize = 64 * 1024,
                    };
                    // The name as given is captured for each folder, so changes are reported under
                    // it and not under the resolved path.
                    string root = folder;
                    watcher.Created += (_, e) => Note(root, watcher.Path, e.FullPath);
                    watcher.Deleted += (_, e) => Note(root, watcher.Path, e.FullPath);
                    watcher.Changed += (_, e) => Note(root, watcher.Path, e.FullPath);
                    // A rename is noted under both names, so the folder it left and the folder it
                    // entered are both read again.
                    watcher.Renamed += (_, e) => { Note(root, watcher.Path, e.OldFullPath); Note(root, watcher.Path, e.FullPath); };
                    watcher.Error += (_, e) => OnError(root, e.GetException());
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception x)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        $"hangar: a folder could not be watched, so new add-ons there show at the next Scan now: {folder}: {x.GetType().Name}: {x.Message}");
                }
            }
            return _watchers.Count;
        }
    }

    /// <summary>Whether any folder is being watched.</summary>
    public bool Watching
    {
        get { lock (_gate) { return _watchers.Count > 0; } }
    }

    private void Note(string root, string real, string path)
    {
        string relative;
        try { relative = Path.GetRelativePath(real, path); }
        catch (Exception x)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"hangar: a change could not be placed: {path}: {x.GetType().Name}: {x.Message}");
            return;
        }
        // Paths outside the watched root, and the root itself, name no add-on folder.
        if (relative.StartsWith("..", StringComparison.Ordinal) || relative == ".")
        {
            return;
        }
        // Noted by the add-on folder it is in, which is what the reading works in.
        int at = relative.IndexOf(Path.DirectorySeparatorChar);
        string name = at < 0 ? relative : relative[..at];
        if (name.Length == 0)
        {
            return;
        }
        lock (_gate)
        {
            // A later event for the same folder pushes its quiet time forward.
            _waiting[Path.Combine(root, name)] = DateTime.UtcNow;
            // Each event restarts the one-second tick.
            _timer.Change(1000, 1000);
        }
    }

    /// <summary>
    /// Raised on a watcher's thread. Only the time is noted here, and Tick does the reporting.
    /// </summary>
    private void OnError(string root, Exception x)
    {
        // The buffer overflowed before everything was read. What changed is no longer known, so everything is.
        System.Diagnostics.Trace.TraceWarning(
            $"hangar: too many changes at once in {root} to follow one by one, so everything is read again: {x.GetType().Name}: {x.Message}");
        lock (_gate)
        {
            _overflowAt = DateTime.UtcNow;
            _timer.Change(1000, 1000);
        }
    }

    private void Tick()
    {
        List<string> settled;
        bool over;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Only folders quiet for QuietFor are reported. The rest wait for a later tick.
            settled = _waiting.Where(kv => now - kv.Value >= QuietFor).Select(kv => kv.Key).ToList();
            foreach (string key in settled)
            {
                _waiting.Remove(key);
            }
            // An overflow is reported only once it has been quiet and nothing else is pending. A
            // full re-read then covers the settled folders, so they are dropped.
            over = _overflowAt != DateTime.MinValue && now - _overflowAt >= QuietFor && _waiting.Count == 0;
            if (over)
            {
                _overflowAt = DateTime.MinValue;
                settled.Clear();
            }
            // The timer stops only when nothing is left to report, and the next event starts it
            // again.
            if (_waiting.Count == 0 && _overflowAt == DateTime.MinValue)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        // The handlers are called outside the lock, so a handler that calls Watch or Dispose
        // cannot deadlock.
        try
        {
            if (over)
            {
                Overflowed?.Invoke();
            }
            else if (settled.Count > 0)
            {
                Settled?.Invoke(settled);
            }
        }
        catch (Exception x)
        {
            // An exception into the framework's thread pool takes the whole process down.
            System.Diagnostics.Trace.TraceError($"hangar: a change in the add-on folders could not be read: {x.GetType().Name}: {x.Message}");
        }
    }

    private void Stop()
    {
        foreach (FileSystemWatcher w in _watchers)
        {
            try { w.EnableRaisingEvents = false; w.Dispose(); }
            // Disposed already, which is the finish to want.
            catch (ObjectDisposedException) { }
        }
        _watchers.Clear();
        _waiting.Clear();
        _key = "";
    }

    public void Dispose()
    {
        lock (_gate)
        {
            Stop();
        }
        // The timer is disposed outside the lock. A tick already running may still finish.
        _timer.Dispose();
    }
}
