using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ValroNor;

/// <summary>
/// The actions available on the remote, and how they are laid out on its pages.
///
/// <para>There are more keys than fit on one page, so they are sorted into three pages
/// of 15 — and every page has <b>spare keys</b>: a spare takes the place of a page key
/// that is not available on this computer.</para>
///
/// <para>A full catalogue (<see cref="_all"/>) keeps every action; the page layout
/// names some of them (<see cref="_pages"/>); the rest are still offered by
/// <see cref="Catalogue"/>.</para>
///
/// <para><b>Keys are addressed by a stable id</b>, never by their label or position.
/// Ids starting with <c>@</c> are live status keys.</para>
/// </summary>
internal static class RemoteItems
{
    /// <summary>The picker's filter chips, in the order they are laid out.</summary>
    public static readonly string[] SetNames = { "자주 쓰는 것", "계산·만들기", "PC 관리", "내 것" };

    /// <summary>
    /// Page() throws for any page whose list is not exactly this long, and Page(int) always returns
    /// this many slots.
    /// </summary>
    public const int KeyCount = 15;          // 5 × 3
    public const int Columns = 5;

    /// <summary>Live status keys (clock and clipboard length).</summary>
    public const string ClockKey = "@clock";
    /// <summary>
    /// Live ids have no catalogue row, so Get returns null for them. Page keeps any '@' id anyway,
    /// and Catalogue leaves them out.
    /// </summary>
    public const string CopiedKey = "@copied";

    /// <summary>The dictionary keys, in the order they are offered.</summary>
    public static readonly string[] Dictionaries = { "dict_ko", "dict_en", "dict_mini" };


    /// <summary>Every action that can be done, spare keys included.</summary>
    private static readonly Dictionary<string, RemoteItem> _all = new();

    /// <summary>
    /// The fixed face of each page, and the spares that fill in for page keys
    /// that are not available.
    /// </summary>
    private static readonly Dictionary<int, (string[] Keys, string[] Spare)> _pages = new();

    /// <summary>
    /// What a fresh install gets: the keys of the three pages, in order, with the
    /// dictionaries after the translate key.
    /// </summary>
    public static List<string> DefaultKeys() =>
        new Func<List<string>>(() =>
        {
            var keys = new List<string>();
            for (int p = 0; p < 3; p++)
            {
                foreach (var id in Page(p))
                {
                    // Unfilled slots are null. "spell" is skipped where it stands because it takes
                    // the browser's slot instead, so it appears once.
                    if (id == null || id == "spell") continue;
                    keys.Add(id == "browser" ? "spell" : id);
                    if (id == "translate")
                        keys.AddRange(Dictionaries.Where(d => Get(d) != null));
                }
            }
            // With every key available, this is 47 ids. Page 0 gives 14 (browser swapped for
            // spell, live keys kept) plus 3 dictionaries after translate, and pages 1 and 2 give
            // 15 each. The browser key itself never appears here.
            return keys;
        })();

    /// <summary>The two live status actions, shown by name where no picture exists.</summary>
    public static (string Label, string Glyph)? Live(string id) => id switch
    {
        ClockKey => ("시계·날짜", "\uE787"),
        CopiedKey => ("복사한 글 글자수", "\uE8C8"),
        _ => null,
    };

    /// <summary>The action for an id, or <c>null</c> if it no longer exists here.</summary>
    public static RemoteItem? Get(string id) =>
        _all.TryGetValue(id, out var item) && item.IsAvailable ? item : null;

    /// <summary>
    /// The stored keys for that page (exactly 15): each id where it belongs,
    /// spares filled into the gaps in order, empty otherwise.
    /// </summary>
    public static string[] Page(int page)
    {
        // Only available spares are queued, in their listed order. Each unavailable page key takes
        // the next one, and once they run out the slot is null. For example, if record is missing
        // on page 1, voice fills its slot; if voice is missing too, the slot is null.
        var (keys, rest) = _pages[page];
        var queue = new Queue<string>(rest.Where(id => Get(id) != null));
        return keys.Select(id => id.StartsWith('@') || Get(id) != null
                ? id
                : queue.Count > 0 ? queue.Dequeue() : null)
            .ToArray();
    }

    /// <summary>
    /// Every action that can be done, grouped by category —
    /// the page's keys and spares, plus the catalogue rows of that category that
    /// are on no page. So nothing catalogued is ever unreachable.
    /// </summary>
    public static IEnumerable<(int Set, RemoteItem[] Items)> Catalogue()
    {
        // Only page faces count as placed, so a spare is also listed again under its own Set.
        // Distinct drops repeats within one category, but voice (Set 0, spare of page 1) still
        // shows under both.
        var onPages = _pages.Values.SelectMany(p => p.Keys).ToHashSet();
        return Enumerable.Range(0, 3).Select(s =>
            (s, _pages[s].Keys.Where(id => !id.StartsWith('@'))
                    .Concat(_pages[s].Spare)
                    .Concat(_all.Values.Where(i => i.Set == s && !onPages.Contains(i.Id)).Select(i => i.Id))
                    .Distinct()
                    .Select(Get).Where(i => i != null).ToArray()!));
    }

    /// <summary>The full catalogue and the layout of the three pages of 15.</summary>
    static RemoteItems()
    {
        // Built directly rather than through Add so that Icon can be set; Add only sets Available.
        _all["browser"] = new RemoteItem("browser", "인터넷", "\uE774", 0, _ => DefaultBrowser.Open()) { Icon = DefaultBrowser.Icon };
        Add("paint", "그림판", "\uE790", 0, Exe("mspaint.exe"));
        Add("timer", "타이머", "\uE916", 0, _ => TimerWindow.Open(false));
        _all["sticky"] = new RemoteItem("sticky", "스티커 메모", "\uE70B", 0, r =>
        {   // the real app when it is installed, the built-in memo otherwise
            // Checked on every run through Sticky, so it follows whether the app is installed.
            if (Sticky.Has()) Shell("shell:AppsFolder\\Microsoft.MicrosoftStickyNotes_8wekyb3d8bbwe!App", r);
            else MemoWindow.Open();
        });
        Add("calc", "계산기", "\uE8EF", 0, Exe("calc.exe"));
        Add("capture", "화면 캡처", "\uE722", 0, Uri("ms-screenclip:"));
        Add("downloads", "폴더 열기", "\uE896", 0, Folder(KnownFolder.Downloads));
        Add("notepad", "메모장", "\uE70F", 0, Exe("notepad.exe"));
        Add("stopwatch", "스톱워치", "\uE916", 0, _ => TimerWindow.Open(true));
        Add("shots", "스크린샷 폴더", "\uEB9F", 0, Folder(KnownFolder.Screenshots));
        Add("documents", "문서 폴더", "\uE8A5", 0, Folder(KnownFolder.Documents));
        Add("desktop", "바탕화면 폴더", "\uE7F4", 0, Folder(KnownFolder.Desktop));
        Add("emoji", "특수문자", "\uE76E", 0, _ => Keys.WinPeriod());
        // When HasApp reports false, Get returns null for this key, and the page's spare takes its
        // slot.
        Add("record", "화면 녹화", "\uE7C8", 0, App("Microsoft.ScreenSketch_8wekyb3d8bbwe!App"), HasApp("Microsoft.ScreenSketch_8wekyb3d8bbwe"));
        Add("voice", "녹음기", "\uE720", 0, App("Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe!App"), HasApp("Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe"));
        Add("settings", "윈도우 설정", "\uE713", 0, Uri("ms-settings:"));
        Add("weather", "날씨", "\uE753", 1, Naver("날씨"));
        Add("datecalc", "날짜 계산", "\uE787", 1, Naver("날짜계산기"));
        Add("exchange", "환율", "\uE8C7", 1, Naver("환율계산기"));
        // The clipboard is read each time the key runs, not when the catalogue is built.
        Add("translate", "번역", "\uE774", 1, _ => MiniBrowser.OpenTranslate(CopiedText.Get()));
        Add("percent", "퍼센트", "\uE94C", 1, Naver("퍼센트계산기"));
        Add("units", "단위 변환", "\uED5E", 1, Naver("단위변환"));
        Add("spell", "맞춤법", "\uE8D2", 1, _ => MiniBrowser.OpenSpeller(CopiedText.Get()));
        Add("count", "글자수", "\uE8C4", 1, _ => CountWindow.OpenText(CopiedText.Get()));
        Add("salary", "연봉 실수령", "\uE8C7", 1, Naver("연봉계산기"));
        Add("severance", "퇴직금", "\uE8C7", 1, Naver("퇴직금계산기"));
        Add("insurance", "4대보험", "\uE8C7", 1, Naver("4대보험 계산기"));
        Add("loan", "대출 이자", "\uE8C7", 1, Naver("대출이자계산기"));
        Add("saving", "적금 이자", "\uE8C7", 1, Naver("적금이자계산기"));
        Add("vat", "부가세", "\uE8EF", 1, _ => VatWindow.Open());
        Add("qrmake", "QR 만들기", "\uED14", 1, _ => QrMakeWindow.Open());

        Add("specs", "PC 사양", "\uE7F8", 2, _ => PcInfo.ShowSpecs());                       // what is in this machine
        Add("startup", "시작 프로그램", "\uE768", 2, Uri("ms-settings:startupapps"));        // what else opens when it switches on — the settings page has the switches
        Add("shutdown", "꺼짐 예약", "\uE7E8", 2, _ => ShutdownWindow.Open());               // turn it off later
        Add("speed", "인터넷 속도", "\uE701", 2, _ => MiniBrowser.Open("인터넷 속도", "https://fast.com/ko/"));
        Add("taskmgr", "멈춘 프로그램", "\uE711", 2, _ => LightenWindow.Open(true));
        Add("lighten", "가볍게 하기", "\uE945", 2, _ => LightenWindow.Open(false));
        Add("cleanup", "용량 정리", "\uEDA2", 2, _ => CleanupWindow.Open(false));
        Add("myip", "내 IP", "\uE968", 2, Naver("내 아이피"));
        Add("recycle", "휴지통", "\uE74D", 2, _ => CleanupWindow.Open(true));
        Add("uninstall", "프로그램 삭제", "\uE74C", 2, Uri("ms-settings:appsfeatures"));
        Add("update", "업데이트", "\uE895", 2, Uri("ms-settings:windowsupdate"));
        Add("virus", "바이러스 검사", "\uE83D", 2, Uri("windowsdefender://threat"));
        Add("printer", "프린터", "\uE749", 2, Uri("ms-settings:printers"));
        Add("bluetooth", "블루투스", "\uE702", 2, Uri("ms-settings:bluetooth"));
        Add("sound", "소리·마이크", "\uE767", 2, Uri("ms-settings:sound"));          // the speaker for media, the mic for meetings — same place
        // Built directly so the badge can show PcClean's last count.
        _all["pcclean"] = new RemoteItem("pcclean", "컴퓨터 정리", "\uEA18", 2, _ => PcCleanWindow.Open()) { Badge = () => PcClean.LastCount };

        // Dictionary lookup of the copied text.
        Add("dict_ko", "국어사전", "\uE82D", 1, _ => MiniBrowser.OpenDictionary(DictKind.Korean, CopiedText.Get()));
        Add("dict_en", "영어사전", "\uE82D", 1, _ => MiniBrowser.OpenDictionary(DictKind.English, CopiedText.Get()));
        Add("dict_mini", "작은 사전", "\uE736", 1, _ => MiniBrowser.OpenDictionary(DictKind.Mini, CopiedText.Get()));

        // Remaining Windows settings page, if one is wanted for a remote key.
        Add("display", "디스플레이", "\uE7F4", 2, Uri("ms-settings:display"));


        // Page 0: the everyday keys and the two live status keys.
        Page(0, "browser", "calc", "capture", "downloads", ClockKey,
                "notepad", "timer", "sticky", "stopwatch", CopiedKey,
                "weather", "exchange", "translate", "pcclean", "spell");
        // Spare must follow Page for the same page number: Page resets the spares to empty, and
        // Spare reads the page's existing entry.
        Spare(0, "documents", "desktop");

        // Page 1: calculators and making things.
        Page(1, "datecalc", "percent", "units", "salary", "severance",
                "insurance", "loan", "saving", "vat", "qrmake",
                "emoji", "record", "paint", "settings", "shots");
        Spare(1, "voice");

        // Page 2: system info, maintenance and Windows settings pages.
        Page(2, "specs", "startup", "shutdown", "speed", "taskmgr",
                "cleanup", "lighten", "recycle", "myip", "update",
                "virus", "bluetooth", "sound", "uninstall", "display");
        Spare(2, "printer");
    }

    /// <summary>
    /// A repeated id replaces the earlier row without complaint.
    /// </summary>
    static void Add(string id, string label, string glyph, int set, Action<RemoteRun> run,
                    Func<bool>? available = null)
        => _all[id] = new RemoteItem(id, label, glyph, set, run) { Available = available };

    /// <summary>The exact membership of a page — it must hold <see cref="KeyCount"/> keys.
    /// Its spares start empty and are set by <see cref="Spare"/>.</summary>
    static void Page(int page, params string[] keys)
    {
        // Thrown from the static constructor, this makes every use of RemoteItems fail.
        if (keys.Length != KeyCount) throw new ArgumentException("a page has 15 keys");
        _pages[page] = (keys, Array.Empty<string>());
    }

    /// <summary>The keys that fill in, in order, for page keys that are not available.</summary>
    static void Spare(int page, params string[] ids)
        => _pages[page] = (_pages[page].Keys, ids);

    static Action<RemoteRun> Exe(string exe) => r => Shell(exe, r);
    static Action<RemoteRun> Uri(string uri) => r => Shell(uri, r);
    static Action<RemoteRun> App(string appId) => r => Shell("shell:AppsFolder\\" + appId, r);
    static Action<RemoteRun> Folder(Guid known) => r =>
    {
        var path = KnownFolder.Path(known);
        // A folder that can't be resolved or no longer exists is reported through Notify instead of
        // being handed to the shell.
        if (path == null || !Directory.Exists(path)) r.Notify("폴더를 찾지 못했습니다.");
        else Shell(path, r);
    };

    /// <summary>A Naver search, opened in the mini browser.</summary>
    static Action<RemoteRun> Naver(string query) => _ =>
        MiniBrowser.Open(query, "https://search.naver.com/search.naver?where=nexearch&query=" + System.Uri.EscapeDataString(query), query);

    public static void Shell(string target, RemoteRun r)
    {
        // Shell execute lets one call open executables, URIs, shell: app ids and folders. A
        // failure is logged by exception type only and reported through Notify.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("remote open failed: " + e.GetType().Name); r.Notify("열지 못했습니다."); }
    }

    /// <summary>Whether a packaged app is installed for this user, checked once per key.</summary>
    static Func<bool> HasApp(string family)
    {
        // The first answer is kept for the life of the process, including the true given when the
        // query throws. An install after that first check is not seen.
        bool? known = null;
        return () => known ??= HasPackage(family);
    }

    internal static bool HasPackage(string family)
    {
        // Any failure of the package query counts as installed.
        try { return new Windows.Management.Deployment.PackageManager().FindPackagesForUser("", family).Any(); }
        catch { return true; }     // couldn't tell — offer the key rather than hide it
    }

    /// <summary>
    /// Rechecked at most every few seconds: this runs every time the remote redraws, and the
    /// package query is slow. Short enough that installing the app is seen at once.
    /// </summary>
    static class Sticky
    {
        static bool _has;
        static DateTime _checked;
        public static bool Has()
        {
            // Once found, the app is never checked again, while a false answer is reused for 5
            // seconds. _checked starts at DateTime's minimum, so the first call always queries.
            if (_has || DateTime.Now - _checked < TimeSpan.FromSeconds(5)) return _has;
            _checked = DateTime.Now;
            try { _has = new Windows.Management.Deployment.PackageManager()
                            .FindPackagesForUser("", "Microsoft.MicrosoftStickyNotes_8wekyb3d8bbwe").Any(); }
            catch { _has = true; }
            return _has;
        }
    }
}
