/*
 * Runs a self-test of the remote-key store and the code around it against a scratch folder, and
 * returns how many checks failed. It first points RemoteStore's files into that folder. It then
 * works through the default layout, migration of a version-1 file, editing, the dock, reset, an
 * unreadable file, dropped shortcuts, desktop items, browser bookmarks, URL and host rules, the
 * VAT and QR helpers, practice extraction, and the live desktop and Start menu. Each check goes
 * through the local Ok, which logs ok or FAIL and counts failures. The checks share store state
 * and must run in this order: for example, the naver.com key from the version-1 file is still
 * expected after the reset step.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor {
    static class RemoteTest {
        /// <summary>
        /// The store paths are set before the first Reload, so every read and write of remote.json,
        /// the link copies and the stats stays inside folder. A return value of zero means every
        /// check passed.
        /// </summary>
        public static int Run(string folder) {
            Directory.CreateDirectory(folder);
            RemoteStore.FilePath = Path.Combine(folder, "remote.json");
            RemoteStore.LinkDir = Path.Combine(folder, "links");
            int bad = 0;
            RemoteStore.StatsPath = Path.Combine(folder, "remote-stats.json");
            // Ok changes the captured counter bad, which Run returns at the end.
            void Ok(string name, bool ok) {
                Log.Write("test-remote " + (ok ? "ok  " : "FAIL") + " " + name);
                if (!ok) bad++;
            }
            var defaults = RemoteItems.DefaultKeys();
            // Deleting the file before Reload makes the store start from its defaults. The
            // "nothing written yet" check then confirms that loading defaults alone does not
            // create the file.
            if (File.Exists(RemoteStore.FilePath)) File.Delete(RemoteStore.FilePath);
            RemoteStore.Reload();
            var keys = RemoteStore.Keys();
            // If "translate" is missing, IndexOf gives -1 and the dictionaries check fails through
            // its >= 0 guard.
            int translateAt = defaults.IndexOf("translate");
            // The default page layout must match the defaults count, start with spell, hold spell
            // only once, include @clock, and leave out browser, which lives on the dock instead.
            Ok("defaults in order", keys.Count == defaults.Count && keys[0].Feature == "spell"
                && !keys.Any(k => k.Feature == "browser")
                && keys.Count(k => k.Feature == "spell") == 1 && keys.Any(k => k.Feature == "@clock"));
            // The three default keys right after translate must equal, in order, those entries of
            // RemoteItems.Dictionaries that RemoteItems.Get can resolve.
            Ok("dictionaries after 번역", translateAt >= 0 && defaults.Skip(translateAt + 1).Take(3)
                .SequenceEqual(RemoteItems.Dictionaries.Where(d => RemoteItems.Get(d) != null)));

            var page1 = keys.Take(RemoteStore.PageSize).Select(k => k.Identity).ToHashSet();
            // Dock slot 0 must hold browser and every later slot must be empty. No dock key may
            // also appear among the identities on the first page.
            Ok("dock = 인터넷 + 4 empty, not on page 1",
                RemoteStore.Dock()[0]?.Feature == "browser" && RemoteStore.Dock().Skip(1).All(d => d == null)
                && RemoteStore.Dock().All(d => d == null || !page1.Contains(d.Identity)));
            Ok("dict/cleanup/date/units still on the pages",
                new[] { "dict_mini", "pcclean", "datecalc", "units" }.All(id => RemoteItems.Get(id) == null || keys.Any(k => k.Feature == id)));
            Log.Write("test-remote dock: " + string.Join(", ", RemoteStore.Dock().Select(d => d?.Feature)));
            Ok("nothing written yet", !File.Exists(RemoteStore.FilePath));
            // (count + 1 + 14) / 15 is the ceiling of (count + 1) / 15, where the extra 1 is the
            // add tile. For example, 29 keys give 44 / 15 = 2 pages and 30 keys give 45 / 15 = 3.
            Log.Write($"test-remote layout: {keys.Count} keys = {(keys.Count + 1 + 14) / 15} pages with ＋");

            // A version-1 file whose own keys are listed out of slot order: slot 4 is a feature,
            // slot 0 a URL and slot 2 a program path. The next checks expect the URL before the
            // path, which is slot order.
            File.WriteAllText(RemoteStore.FilePath, "{\"version\":1,\"lastSet\":3,\"mine\":[\n" +
                "  {\"slot\":4,\"feature\":\"paint\"},\n" +
                "  {\"slot\":0,\"url\":\"https://www.naver.com/\",\"name\":\"네이버\"},\n" +
                "  {\"slot\":2,\"path\":\"C:\\\\Windows\\\\notepad.exe\",\"name\":\"메모\"}]}");
            RemoteStore.Reload();
            keys = RemoteStore.Keys();
            int ownStart = defaults.Count;
            // The expected count is the defaults plus the URL and path keys, plus one more only if
            // paint is not already a default. If it is a default, the "not doubled" check requires
            // a single paint key.
            Ok("v1 own keys kept in order", keys.Count == ownStart + 2 + (defaults.Contains("paint") ? 0 : 1)
                && keys[ownStart].Url == "https://www.naver.com/" && keys[ownStart + 1].Path == @"C:\Windows\notepad.exe");
            Ok("v1 feature not doubled", keys.Count(k => k.Feature == "paint") == 1);
            // Loading the version-1 file must rewrite it as version 2. The three original entries
            // are kept under v1mine, and the keys array must match the loaded list.
            var saved = JsonNode.Parse(File.ReadAllText(RemoteStore.FilePath))!;
            Ok("v1 saved as v2 with v1mine", (int?)saved["version"] == 2 && saved["v1mine"]!.AsArray().Count == 3
                && saved["keys"]!.AsArray().Count == keys.Count);
            // A leftover remote.json.tmp would mean a save through a temporary file did not
            // finish.
            Ok("no temp left", !File.Exists(RemoteStore.FilePath + ".tmp"));

            int n = RemoteStore.Keys().Count;
            // The same URL is inserted twice, first at the end with a name and then at index 0
            // without one. The check expects a single copy, at index 0, with the count grown by
            // one.
            RemoteStore.Insert(n, new RemoteKey(null, "https://example.com/", "예시"));
            RemoteStore.Insert(0, new RemoteKey(null, "https://example.com/"));
            // Reloading between edits shows that each edit was saved to the file, not only held in
            // memory.
            RemoteStore.Reload();
            keys = RemoteStore.Keys();
            Ok("insert, no twins", keys[0].Url == "https://example.com/" && keys.Count(k => k.Url == "https://example.com/") == 1 && keys.Count == n + 1);
            // Moving index 0 to 3 shifts the keys in between up by one, so spell returns to index
            // 0.
            RemoteStore.Move(0, 3);
            Ok("move shifts", RemoteStore.Keys()[3].Url == "https://example.com/" && RemoteStore.Keys()[0].Feature == "spell");
            RemoteStore.RemoveAt(3);
            RemoteStore.Reload();
            Ok("remove", !RemoteStore.Contains(new RemoteKey(null, "https://example.com/")) && RemoteStore.Keys().Count == n);
            // @clock is a built-in key but can still be removed. The index is looked up first
            // because earlier edits shifted positions.
            RemoteStore.RemoveAt(RemoteStore.Keys().ToList().FindIndex(k => k.Feature == "@clock"));
            int Pages() => (RemoteStore.Keys().Count + 1 + 14) / 15;
            Ok("built-in key can be taken off", !RemoteStore.Contains(new RemoteKey("@clock")));
            RemoteStore.Insert(4, new RemoteKey("@clock"));
            Ok("and put back", RemoteStore.Keys()[4].Feature == "@clock");
            int pagesBefore = Pages();
            // Twenty extra keys always add at least one page, since 20 exceeds the 15 keys a page
            // holds.
            var more = Enumerable.Range(0, 20).Select(i => new RemoteKey(null, $"https://site{i}.example/")).ToList();
            RemoteStore.AppendMany(more);
            int pagesJustAfter = Pages();
            // Each removal looks up the key's current index by identity, because every RemoveAt
            // shifts the keys after it.
            foreach (var k in more) RemoteStore.RemoveAt(RemoteStore.Keys().ToList().FindIndex(x => x.Identity == k.Identity));
            Ok("pages grow and shrink", pagesJustAfter > pagesBefore && Pages() == pagesBefore);

            // The dock is copied before editing so the swap can be compared against the earlier
            // slots.
            var dock = RemoteStore.Dock().ToArray();
            // vat is placed in slot 4 and then in slot 2. The check expects slot 4 to be empty
            // afterwards, so a key holds only one dock slot at a time.
            RemoteStore.SetDock(4, new RemoteKey("vat"));
            RemoteStore.SetDock(2, new RemoteKey("vat"));
            RemoteStore.SwapDock(0, 1);
            RemoteStore.Reload();
            var back = RemoteStore.Dock();
            Ok("dock set, no twins, swapped", back[2]?.Feature == "vat" && back[4] == null && back[0]?.Identity == dock[1]?.Identity && back[1]?.Identity == dock[0]?.Identity);
            // DockHinted must survive a Reload, so it is stored and not just kept in memory.
            RemoteStore.DockHinted = true;
            RemoteStore.Reload();
            Ok("dock hint once", RemoteStore.DockHinted);

            var frequent = FrequentPrograms.Find(8);
            Log.Write($"test-remote frequent programs: {frequent.Count}, run record entries {FrequentPrograms.RunCounts().Count}");
            // Converts the icon to Bgra32 and counts pixels with nonzero alpha, and among those
            // the ones whose blue, green and red sum to zero. The icon passes if some pixel is
            // opaque and fewer than half of the opaque pixels are pure black. For example, 200
            // black out of 256 opaque fails, because 200 is not below 128.
            static bool Drawn(string path) {
                if (ShellIcon.For(path) is not BitmapSource source) return false;
                var pixels = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                var bytes = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
                pixels.CopyPixels(bytes, pixels.PixelWidth * 4, 0);
                int opaque = 0, dark = 0;
                for (int i = 0; i < bytes.Length; i += 4) {
                    if (bytes[i + 3] <= 0) continue;
                    opaque++;
                    if (bytes[i] + bytes[i + 1] + bytes[i + 2] == 0) dark++;
                }
                return opaque > 0 && dark < opaque / 2;
            }
            // Only the first four programs are drawn. An empty list passes, because All is true
            // when there is nothing to check.
            Ok("shortcut icons drawn (not black squares)",
                frequent.Take(4).All(f => Drawn(f.Path)));
            Ok("one entry per program",
                frequent.Select(f => f.Name).Distinct().Count() == frequent.Count);
            Ok("frequent programs are Start-menu shortcuts",
                frequent.All(f => f.Path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)));

            // The layout is changed before the reset, so the reset has something to undo. Own
            // keys, including the naver.com key from the version-1 file, must survive it after the
            // restored defaults.
            RemoteStore.RemoveAt(0);
            RemoteStore.Insert(2, new RemoteKey(null, "https://reset.example/"));
            RemoteStore.ResetLayout();
            keys = RemoteStore.Keys();
            Ok("reset: defaults first", keys.Take(defaults.Count).Select(k => k.Feature).SequenceEqual(defaults));
            Ok("reset: own keys kept", keys.Skip(defaults.Count).Any(k => k.Url == "https://reset.example/") && keys.Skip(defaults.Count).Any(k => k.Url == "https://www.naver.com/"));

            // After reading a corrupt file, a later edit must leave that file byte-for-byte as it
            // was. The file is then deleted and reloaded so later steps start clean.
            File.WriteAllText(RemoteStore.FilePath, "{ broken");
            RemoteStore.Reload();
            RemoteStore.Insert(0, new RemoteKey("paint"));
            Ok("unreadable kept", File.ReadAllText(RemoteStore.FilePath) == "{ broken");
            File.Delete(RemoteStore.FilePath);
            RemoteStore.Reload();

            // A dropped .url file is expected to be copied into LinkDir and named after its file
            // name without the extension. The dropped file itself stays in place.
            string shortcut = Path.Combine(folder, "바로가기 시험.url");
            File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=https://example.com/\r\n");
            var item = RemoteStore.FromDropped(shortcut);
            Ok("shortcut copied", item?.Path != null && item.Path != shortcut && File.Exists(item.Path) && item.Name == "바로가기 시험");
            Ok("original untouched", File.Exists(shortcut) && File.ReadAllText(shortcut).Contains("example.com"));
            RemoteStore.AppendMany(new[] { item! });
            // Dropping the same shortcut again must reuse the existing copy, leaving exactly one
            // file in LinkDir.
            var again = RemoteStore.FromDropped(shortcut);
            Ok("same shortcut, same copy", again?.Path == item.Path && Directory.GetFiles(RemoteStore.LinkDir).Length == 1);
            var folderKey = RemoteStore.FromDropped(folder);
            Ok("folder recorded as itself", folderKey?.Path == folder);
            Ok("missing file refused", RemoteStore.FromDropped(Path.Combine(folder, "없음.exe")) == null);

            // A fake desktop holding a shortcut, a document, desktop.ini, an Uninstall shortcut
            // and a folder. Find must list only the shortcut, the folder and the document, in that
            // order. TestFolders is cleared afterwards so the live checks read the real desktops.
            string desk = Directory.CreateDirectory(Path.Combine(folder, "desk")).FullName;
            File.WriteAllText(Path.Combine(desk, "한글.lnk"), "x");
            File.WriteAllText(Path.Combine(desk, "보고서.hwp"), "x");
            File.WriteAllText(Path.Combine(desk, "desktop.ini"), "x");
            File.WriteAllText(Path.Combine(desk, "Uninstall 무엇.lnk"), "x");
            Directory.CreateDirectory(Path.Combine(desk, "업무 폴더"));
            DesktopItems.TestFolders = new[] { desk };
            var items = DesktopItems.Find();
            Ok("desktop list", items.Select(i => i.Name).SequenceEqual(new[] { "한글", "업무 폴더", "보고서" }));
            DesktopItems.TestFolders = null;

            // The bookmark bar of a Chromium browser, where it keeps one.
            string fakeLocal = Path.Combine(folder, "localappdata");
            // A fake Chrome profile under a fake local app data folder. Its bar holds a URL, a
            // nested folder with an unnamed mail URL and a javascript: link, and a repeat of the
            // first URL. The other root holds one more URL.
            string fakeDefault = Path.Combine(fakeLocal, @"Google\Chrome\User Data\Default");
            Directory.CreateDirectory(fakeDefault);
            string file = Path.Combine(fakeDefault, "Bookmarks");
            File.WriteAllText(file, "{\"roots\":{\"bookmark_bar\":{\"type\":\"folder\",\"children\":[\n" +
                "  {\"type\":\"url\",\"name\":\"네이버\",\"url\":\"https://www.naver.com/\"},\n" +
                "  {\"type\":\"folder\",\"name\":\"업무\",\"children\":[{\"type\":\"url\",\"name\":\"\",\"url\":\"https://mail.example.com/\"},"
                + "{\"type\":\"url\",\"name\":\"js\",\"url\":\"javascript:void(0)\"}]},\n" +
                "  {\"type\":\"url\",\"name\":\"네이버 또\",\"url\":\"https://www.naver.com/\"}]},\n" +
                " \"other\":{\"type\":\"folder\",\"children\":[{\"type\":\"url\",\"name\":\"기타\",\"url\":\"https://other.example/\"}]}}}");
            // The write time is recorded so the check can show that reading the bookmarks does not
            // rewrite the file.
            var stamp = File.GetLastWriteTimeUtc(file);
            BrowserBookmarks.TestLocalAppData = fakeLocal;
            var found = BrowserBookmarks.Available();
            var m = found.Count == 1 ? BrowserBookmarks.Read(found[0]) : new List<(string caption, string url)>();
            // Only the two bar URLs may come back, in order: the nested folder is opened,
            // javascript: and the repeat are dropped, and the other root is ignored. The unnamed
            // entry must get the caption "mail".
            Ok("bookmarks: bar only, folders opened, http(s) only, no twins", found.Count == 1 && found[0].Name == "크롬"
                && m.Select(x => x.Item2).SequenceEqual(new[] { "https://www.naver.com/", "https://mail.example.com/" })
                && m[1].Item1 == "mail");
            Ok("bookmarks file unchanged", File.GetLastWriteTimeUtc(file) == stamp);
            // Pointing at a folder with no browser profile must find no browsers. The override is
            // cleared afterwards.
            BrowserBookmarks.TestLocalAppData = Path.Combine(folder, "none");
            Ok("no browser: no button", BrowserBookmarks.Available().Count == 0);
            BrowserBookmarks.TestLocalAppData = null;
            Ok("url plain", RemoteStore.NormaliseUrl("naver.com") == "https://naver.com/");
            Ok("url bad", RemoteStore.NormaliseUrl("hello world") == null && RemoteStore.NormaliseUrl("javascript:alert(1)") == null
                && RemoteStore.NormaliseUrl("abc") == null);
            // Only the listed hosts over https pass. The same host over http, an unrelated host,
            // and a host that starts with an allowed name but ends in another domain are all
            // refused.
            Ok("mini browser hosts", MiniBrowser.IsAllowed("https://search.naver.com/search.naver?query=x")
                && MiniBrowser.IsAllowed("https://fast.com/ko/")
                && !MiniBrowser.IsAllowed("https://evil.com/") && !MiniBrowser.IsAllowed("http://search.naver.com/")
                && !MiniBrowser.IsAllowed("https://search.naver.com.evil.com/"));

            // VAT is 10%: a supply of 10000 gives 1000 tax and an 11000 total, and a total of
            // 11000 splits back the same way.
            Ok("vat from supply", VatWindow.Compute(10000, false) == (10000, 1000, 11000));
            Ok("vat from total", VatWindow.Compute(11000, true) == (10000, 1000, 11000));
            // A total of 10001 must split into supply 9092 and tax 909, which sum exactly back to
            // the total.
            var split = VatWindow.Compute(10001, true);
            Ok("vat odd total", split.supply + split.vat == split.total && split.supply == 9092);
            Ok("qr made", QrMakeWindow.Render("https://qr-sample.example", 512)?.PixelWidth > 100);

            // The test works in a fresh subfolder of the practice directory, named with six hex
            // characters from a GUID. The finally block deletes it and ignores any failure to do
            // so.
            string practice = Path.Combine(FileActions.PracticeDir, "test-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(practice);
            try {
                string zip = Path.Combine(practice, "연습 시험.zip");
                // The inner writer is disposed before the archive, so the entry's text is written
                // before the zip closes.
                using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                using (var text = new StreamWriter(archive.CreateEntry("안녕.txt").Open())) text.Write("hi");
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Extracting a practice zip "to the desktop" must leave the desktop entry count
                // unchanged. The files are expected next to the zip instead.
                int before = Directory.GetFileSystemEntries(desktop).Length;
                string extracted = FileActions.Extract(zip, ActionKind.ExtractToDesktop, null, null);
                Ok("practice is practice", FileActions.IsPractice(zip) && !FileActions.IsPractice(desktop));
                // && binds tighter than ||. The check passes if the result is a practice path and
                // the file sits beside the zip, or if the file appears anywhere under the practice
                // folder.
                Ok("practice beside itself", FileActions.IsPractice(extracted) && File.Exists(Path.Combine(practice, "안녕.txt"))
                    || Directory.EnumerateFiles(practice, "안녕.txt", SearchOption.AllDirectories).Any());
                Ok("desktop untouched", Directory.GetFileSystemEntries(desktop).Length == before);
            } finally { try { Directory.Delete(practice, true); } catch { } }

            // These checks read the real machine: public desktop shortcuts must be listed, no
            // listed name may contain either removal word, and the Start menu must yield
            // something.
            var liveItems = DesktopItems.Find();
            var liveMenu = RemoteAddWindow.StartMenu();
            string pub = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            int publicBefore = Directory.Exists(pub)
                ? Directory.EnumerateFiles(pub).Count(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) : 0;
            Log.Write($"test-remote programs: desktop {liveItems.Count} (public .lnk {publicBefore}), start menu {liveMenu.Count}");
            Ok("public desktop included", publicBefore == 0 || liveItems.Any(d => d.Path.StartsWith(pub, StringComparison.OrdinalIgnoreCase)));
            Ok("no uninstallers", Enumerable.Concat<(string Name, string Path)>(liveItems, liveMenu).All(d => !d.Name.Contains("제거") && !d.Name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)));
            Ok("start menu found", liveMenu.Count > 0);

            Log.Write($"test-remote done: {bad} failed");
            return bad;
        }
    }
}
