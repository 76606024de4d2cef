using System.Text.Json.Nodes;
using System.IO;
using System.IO.Compression;

namespace ValroNor;

/// <summary>
/// The remote's own layout: its keys, in pages of fifteen, and which of them
/// sit on the dock. One file is easy to back up and to move to another
/// Windows account, because the keys' settings are all of it.
///
/// The file stores what makes a key its own feature: the catalogue id, or the
/// url / path of a site / custom key. A custom key known to the catalogue is
/// stored by id, so translated names keep working and the feature keeps its
/// own behaviour. The display name is only kept for custom keys (a site's
/// label, or a dropped file's name), where nothing else has one.
/// </summary>
internal static class RemoteStore
{
    internal static string FilePath = Path.Combine(AppData.Dir, "remote.json");
    internal static string StatsPath = Path.Combine(AppData.Dir, "remote-stats.json");
    internal static string LinkDir = Path.Combine(AppData.Dir, "remote");

    public const int PageSize = 15;
    public const int DockSize = 5;

    private static List<RemoteKey> _keys;
    private static RemoteKey[] _dock = new RemoteKey[DockSize];
    private static int _lastSet;
    private static bool _desktopImported, _bookmarksImported, _offerDismissed, _dockHinted;
    private static JsonArray _v1mine;
    private static bool _unreadable;

    /// <summary>Anything may change the keys; the remote window redraws when told.</summary>
    public static event Action Changed;

    /// <summary>Which fifteen-key page was shown last.</summary>
    public static int LastSet
    {
        get { Load(); return _lastSet; }
        // Comparing first avoids a write when nothing changed. Changed is not raised, because the
        // layout is the same.
        set { Load(); if (_lastSet != value) { _lastSet = value; Save(notify: false); } }
    }

    public static IReadOnlyList<RemoteKey> Keys() { Load(); return _keys; }
    public static IReadOnlyList<RemoteKey> Dock() { Load(); return _dock; }

    public static bool DesktopImported
    {
        get { Load(); return _desktopImported; }
        set { Load(); _desktopImported = value; Save(); }
    }
    public static bool BookmarksImported
    {
        get { Load(); return _bookmarksImported; }
        set { Load(); _bookmarksImported = value; Save(); }
    }
    public static bool DockHinted
    {
        get { Load(); return _dockHinted; }
        set { Load(); if (_dockHinted != value) { _dockHinted = value; Save(notify: false); } }
    }
    public static bool OfferDone
    {
        // The offer is done once it was dismissed or either import has run.
        get { Load(); return _offerDismissed || _desktopImported || _bookmarksImported; }
        set { Load(); _offerDismissed = value; Save(); }
    }

    public static bool Contains(RemoteKey k)
    {
        Load();
        return _keys.Any(x => x.Identity == k.Identity);
    }

    /// <summary>
    /// Put one key at a slot. Dropping a key that is already there moves it
    /// rather than adding it twice; an empty key goes on the end.
    /// </summary>
    public static int Insert(int index, RemoteKey k)
    {
        Load();
        int at = _keys.FindIndex(x => x.Identity == k.Identity);
        if (at >= 0)
        {
            _keys.RemoveAt(at);
            // Removing the key first shifts every later slot down by one, so a key moved from slot
            // 2 to slot 5 goes in at 4, just before the key that was at 5.
            if (at < index) index--;
        }
        index = Math.Clamp(index, 0, _keys.Count);
        _keys.Insert(index, k);
        Save();
        Log.Write($"remote key added at {index}: {Kind(k)}");
        return index;
    }

    /// <summary>
    /// Put a batch of keys on the end, skipping any that are already there.
    /// Returns the slot of the first key added, or -1 when there was nothing
    /// new to add.
    /// </summary>
    public static int AppendMany(IEnumerable<RemoteKey> keys)
    {
        Load();
        int first = -1;
        foreach (var k in keys)
        {
            if (_keys.Any(x => x.Identity == k.Identity)) continue;
            // The first new key's slot is the count before it is added, so the number added is
            // Count - first.
            if (first < 0) first = _keys.Count;
            _keys.Add(k);
        }
        if (first >= 0)
        {
            Save();
            Log.Write($"remote keys added: {_keys.Count - first}");
        }
        return first;
    }

    public static void RemoveAt(int index)
    {
        Load();
        if (index < 0 || index >= _keys.Count) return;
        Log.Write("remote key removed: " + Kind(_keys[index]));
        _keys.RemoveAt(index);
        Save();
    }

    public static void Move(int from, int to)
    {
        Load();
        if (from < 0 || from >= _keys.Count || from == to) return;
        var k = _keys[from];
        _keys.RemoveAt(from);
        // Unlike Insert, the index is not adjusted: moving slot 1 to 3 leaves the key at 3 in the
        // final list. A target past the end puts it last.
        _keys.Insert(Math.Clamp(to, 0, _keys.Count), k);
        Save();
    }

    public static void SetDock(int slot, RemoteKey k)
    {
        Load();
        if (slot < 0 || slot >= DockSize) return;
        // A key sits on at most one dock slot, so placing it clears any other slot holding it. A
        // null key just empties the slot.
        if (k != null)
            for (int i = 0; i < DockSize; i++)
                if (i != slot && _dock[i]?.Identity == k.Identity) _dock[i] = null;
        _dock[slot] = k;
        Save();
    }

    public static void SwapDock(int a, int b)
    {
        Load();
        if (a < 0 || b < 0 || a >= DockSize || b >= DockSize || a == b) return;
        (_dock[a], _dock[b]) = (_dock[b], _dock[a]);
        Save();
    }

    /// <summary>
    /// Start again: every built-in key back in the order of the core catalogue
    /// and the add-on catalogue, keys the user added themselves after them, the
    /// dock back to what a first launch gives. Nothing else is touched.
    /// </summary>
    public static void ResetLayout()
    {
        Load();
        var builtIn = RemoteItems.DefaultKeys().Select(id => new RemoteKey(id, null, null, null)).ToList();
        // Own keys keep their relative order. Any other key not in the catalogue is dropped.
        // Import flags and hints stay as they are.
        var mine = _keys.Where(k => k.IsMine).ToList();
        _keys = builtIn.Concat(mine).ToList();
        _dock = DefaultDock(_keys);
        _lastSet = 0;
        Save();
        Log.Write("remote layout reset (own keys kept: " + mine.Count + ")");
    }

    /// <summary>Turn a dropped shortcut, address or path into a key, or null.</summary>
    public static RemoteKey FromDropped(string path)
    {
        try
        {
            // Trimming the trailing backslash gives "Games" for a folder path ending in "\". A
            // bare drive root has no name, so the whole path stands in.
            string name = Path.GetFileNameWithoutExtension(path.TrimEnd('\\'));
            if (string.IsNullOrEmpty(name)) name = path;

            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is ".lnk" or ".url" && File.Exists(path))
            {
                // dropping the same shortcut again adds nothing
                var have = Keys().FirstOrDefault(k => k.Path != null && k.Name == name
                    && k.Path.StartsWith(LinkDir, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(k.Path) && SameBytes(k.Path, path));
                if (have != null) return have;

                // a shortcut is copied into the app's own folder: the thing it
                // points at lives elsewhere and can be moved or deleted, while
                // this one stays where it is
                Directory.CreateDirectory(LinkDir);
                // A fresh file name keeps two shortcuts with the same name apart. The extension is
                // kept so the copy still opens as a shortcut.
                string own = Path.Combine(LinkDir, Guid.NewGuid().ToString("N") + ext);
                File.Copy(path, own);
                return new RemoteKey(null, null, name, own);
            }
            // Anything else is kept by reference and has to exist now.
            if (!File.Exists(path) && !Directory.Exists(path)) return null;
            return new RemoteKey(null, null, name, path);
        }
        catch (Exception e)
        {
            // The log gets the exception type only.
            Log.Write("remote drop failed: " + e.GetType().Name);
            return null;
        }
    }

    private static bool SameBytes(string a, string b)
    {
        try
        {
            // Comparing lengths first avoids reading both files when the sizes differ.
            return new FileInfo(a).Length == new FileInfo(b).Length
                && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch { return false; }
    }

    /// <summary>Turn what somebody typed into an address a key can open, or null.</summary>
    public static string NormaliseUrl(string text)
    {
        text = (text ?? "").Trim();
        // Text with a space is taken as not being an address.
        if (text.Length == 0 || text.Contains(' ')) return null;
        if (!text.Contains("://")) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps
            || !u.Host.Contains('.')) return null;
        return u.ToString();
    }

    /// <summary>github.com/openai/codex → github.com, for a key left without a label.</summary>
    public static string HostOf(string url)
    {
        // Text that is not an absolute URI is returned as given.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        return u.Host.StartsWith("www.") ? u.Host[4..] : u.Host;
    }

    /// <summary>The word that names a site on its own key: github.com → github.</summary>
    public static string ShortName(string url)
    {
        string host = HostOf(url);
        int dot = host.IndexOf('.');
        // With no dot, or a leading one, the whole host is the name. "news.example.com" gives
        // "news".
        return dot <= 0 ? host : host[..dot];
    }

    private static string Kind(RemoteKey k) =>
        k.Feature != null ? "feature " + k.Feature : k.Url != null ? "site" : "path";
    // ---- the layout itself ---------------------------------------------

    /// <summary>
    /// What a dock nobody has touched looks like: the browser on its first
    /// slot, when the catalogue has one.
    /// </summary>
    internal static RemoteKey[] DefaultDock(IReadOnlyList<RemoteKey> keys)
    {
        var dock = new RemoteKey[DockSize];
        // A new array is made on each call, and the first slot is left empty when the catalogue
        // has no browser.
        if (RemoteItems.Get("browser") != null) dock[0] = new RemoteKey("browser", null, null, null);
        return dock;
    }

    private static Dictionary<string, int> ReadStats()
    {
        var counts = new Dictionary<string, int>();
        try
        {
            // A missing or unreadable file gives no counts. Values that are not ints are skipped.
            if (!File.Exists(StatsPath)) return counts;
            var root = JsonNode.Parse(File.ReadAllText(StatsPath))?.AsObject() ?? new JsonObject();
            foreach (var (id, n) in root)
                if (n is JsonValue v && v.TryGetValue<int>(out int c)) counts[id] = c;
        }
        catch { }
        return counts;
    }

    private static RemoteKey ReadKey(JsonNode n)
    {
        if (n is not JsonObject o) return null;
        string feature = (string)o["feature"];
        string url = (string)o["url"];
        string path = (string)o["path"];
        // A name on its own is not a key, so such an entry is dropped.
        if (feature == null && url == null && path == null) return null;
        return new RemoteKey(feature, url, (string)o["name"], path);
    }

    private static JsonObject WriteKey(RemoteKey k)
    {
        var o = new JsonObject();
        // Only fields that are set are written, so ReadKey gives back the same nulls.
        if (k.Feature != null) o["feature"] = k.Feature;
        if (k.Url != null) o["url"] = k.Url;
        if (k.Name != null) o["name"] = k.Name;
        if (k.Path != null) o["path"] = k.Path;
        return o;
    }

    private static void Load()
    {
        // The file is loaded once. Reload clears the cache, and Load resets the dock and the older
        // list itself.
        if (_keys != null) return;
        _keys = new List<RemoteKey>();
        _dock = new RemoteKey[DockSize];
        _v1mine = null;
        // With no file, the layout is the defaults and nothing is written until the first change.
        if (!File.Exists(FilePath))
        {
            _keys.AddRange(RemoteItems.DefaultKeys().Select(id => new RemoteKey(id, null, null, null)));
            _dock = DefaultDock(_keys);
            return;
        }
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(FilePath)).AsObject();
            // A value that is not an int throws, and the whole file is then treated as unreadable.
            _lastSet = root["lastSet"]?.GetValue<int>() ?? 0;

            // A "keys" array marks the current layout. Without one, the file is read as the older
            // layout.
            if (root["keys"] is JsonArray arr)
            {
                foreach (var n in arr)
                {
                    var k = ReadKey(n);
                    if (k != null) _keys.Add(k);
                }
                if (root["dock"] is JsonArray d)
                    for (int s = 0; s < DockSize && s < d.Count; s++) _dock[s] = ReadKey(d[s]);
                _desktopImported = root["imported"]?["desktop"]?.GetValue<bool>() ?? false;
                _bookmarksImported = root["imported"]?["bookmarks"]?.GetValue<bool>() ?? false;
                _offerDismissed = root["offerDismissed"]?.GetValue<bool>() ?? false;
                _v1mine = root["v1mine"]?.DeepClone() as JsonArray;
                _dockHinted = root["dockHinted"]?.GetValue<bool>() ?? false;
            }
            else
            {
                // 1.3.0: features in their old order, own keys in a list of their own
                _keys.AddRange(RemoteItems.DefaultKeys().Select(id => new RemoteKey(id, null, null, null)));
                var mine = root["mine"] as JsonArray ?? new JsonArray();
                _v1mine = (JsonArray)mine.DeepClone();   // the original layout, for downgrading
                // Own keys are ordered by their old slot, and a missing slot counts as 0. OrderBy
                // is stable, so ties keep their order in the file.
                foreach (JsonObject n in mine.OfType<JsonObject>().OrderBy(m => m["slot"]?.GetValue<int>() ?? 0))
                {
                    var k = ReadKey(n);
                    // A key already present, built-in or added earlier, is skipped.
                    if (k != null && _keys.All(x => x.Identity != k.Identity)) _keys.Add(k);
                }
                _dock = DefaultDock(_keys);
                _lastSet = 0;

                // Written straight away so the next launch reads the new layout. Changed is not
                // raised because this happens during a load.
                Save(notify: false);
                Log.Write($"remote.json moved to the 1.3.0 layout ({mine.Count} own keys kept)");
                return;  // the file on disk is already this one
            }
        }
        catch (Exception e)
        {
            // Unreadable: run on defaults for the session and leave the file
            // alone, so someone who edited it can fix it and start again.
            _unreadable = true;
            // A failure part-way may have left some keys already added.
            _keys.Clear();
            _keys.AddRange(RemoteItems.DefaultKeys().Select(id => new RemoteKey(id, null, null, null)));
            _dock = DefaultDock(_keys);
            Log.Write("remote.json unreadable, left untouched: " + e.GetType().Name);
        }
    }

    private static void Save(bool notify = true)
    {
        // Once the file failed to load, nothing from this session is written, so defaults never
        // overwrite the user's file.
        if (_unreadable)
        {
            Log.Write("remote.json not saved (it could not be read)");
            return;
        }
        try
        {
            var keys = new JsonArray();
            foreach (var k in _keys) keys.Add(WriteKey(k));
            var dock = new JsonArray();
            foreach (var k in _dock) dock.Add(k == null ? null : WriteKey(k));
            var root = new JsonObject
                {
                    ["version"] = 2,
                    ["lastSet"] = _lastSet,
                    ["keys"] = keys,
                    ["dock"] = dock,
                    ["imported"] = new JsonObject { ["desktop"] = _desktopImported, ["bookmarks"] = _bookmarksImported },
                    ["offerDismissed"] = _offerDismissed,
                    ["dockHinted"] = _dockHinted,
                };
            // The older own-key list is carried through every save, unchanged.
            if (_v1mine != null) root["v1mine"] = _v1mine.DeepClone();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The file is written beside the target and then moved over it, so a crash mid-write
            // leaves the old file whole.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) { Log.Write("remote.json save failed: " + e.GetType().Name); }
        // Raised whether or not the write succeeded, but never when the file could not be read.
        if (notify) Changed?.Invoke();
    }

    /// <summary>One more use of an item, counted in remote-stats.json.</summary>
    public static void Count(string id)
    {
        try
        {
            var root = File.Exists(StatsPath)
                ? JsonNode.Parse(File.ReadAllText(StatsPath))?.AsObject() ?? new JsonObject()
                : new JsonObject();
            // A stored value that is not an int throws, and the use is not counted. The file is
            // read and rewritten on every call.
            root[id] = (root[id]?.GetValue<int>() ?? 0) + 1;
            string tmp = StatsPath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString());
            File.Move(tmp, StatsPath, overwrite: true);
        }
        catch { /* this is all remote-stats.json holds, so there is nothing to corrupt */ }
    }

    /// <summary>Tests only: drop the cache so the next read comes from disk.</summary>
    internal static void Reload()
    {
        _keys = null;
        _unreadable = false;
        _desktopImported = _bookmarksImported = _offerDismissed = _dockHinted = false;
        _lastSet = 0;
    }
}
