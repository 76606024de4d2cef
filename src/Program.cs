/*
 * Starts the tray program, or one of many command-line test and helper modes selected by the first
 * argument; each mode returns an exit code without starting the tray. In a normal run, a named
 * mutex keeps a single copy alive, and a later copy sets a named event so the running copy shows
 * its guide. The running copy wires a drag watcher to a picker window through the UI dispatcher
 * and builds the tray icon menu. Each picker choice goes either to a quick action on the UI thread
 * or to RunJob, which works on a worker thread behind a delayed progress window and ends with one
 * notice. StartRemote builds the clock-area window once the dispatcher is running.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Linq;
using System.IO.Compression;

namespace ValroNor;

/// <summary>
/// Besides Main, holds process-wide state that other code reads: the remote window, the clock spot
/// and the tray notice hook.
/// </summary>
static class Program
{
    /// <summary>
    /// Used as the title of message boxes and tray balloons.
    /// </summary>
    public const string AppName = "퀵클릭";
    /// <summary>
    /// Name of the system-wide event that a second copy sets and the running copy waits on, so both
    /// sides must use this same string.
    /// </summary>
    const string ShowGuideEvent = @"ValroNor.ShowGuide";
    public const string Tagline = "우클릭 대신 끌어서 놓기";
    public const string HomeUrl = "https://valronor.example";

    /// <summary>
    /// Assigned on the UI thread only after app.Run has started the dispatcher. It stays null in
    /// self-test and when StartRemote fails.
    /// </summary>
    internal static RemoteWindow? Remote;
    /// <summary>
    /// Created in StartRemote and exposed read-only through ClockSpotForUpdate.
    /// </summary>
    static ClockSpot? _clockSpot;

    /// <summary>
    /// Any code may call this with a message for the user; Main replaces it with the tray balloon
    /// notifier.
    /// </summary>
    internal static Action<string> TrayNotify = _ => { };

    /// <summary>
    /// WPF windows and the clipboard calls used below need a single-threaded apartment on the main
    /// thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Every mode is matched on the first argument and needs at least the argument count
        // tested. All of them return before the mutex is created, so they can run beside a copy
        // that is already in the tray.
        if (args.Length > 1 && args[0] == "--test-archives") return ArchiveTest.Run(args[1]);
        if (args.Length > 1 && args[0] == "--render-grid") return GridPreview.Run(args[1]);
        if (args.Length > 1 && args[0] == "--test-photos") return PhotoTest.Run(args[1]);
        if (args.Length > 1 && args[0] == "--test-workbench") return Workbench.RunTest(args[1]);
        if (args.Length > 2 && args[0] == "--test-idphoto") return Workbench.RunIdTest(args[1], args[2]);
        // The third argument is optional and is passed as null when absent.
        if (args.Length > 1 && args[0] == "--test-qr") return CodeTest.Run(args[1], args.Length > 2 ? args[2] : null);
        if (args.Length > 2 && args[0] == "--test-blur") return Workbench.RunBlurTest(args[1], args[2]);
        if (args.Length > 3 && args[0] == "--test-watermark") return Workbench.RunWatermarkTest(args[1], args[2], args[3]);
        if (args.Length > 2 && args[0] == "--test-merge") return Workbench.RunMergeTest(args[1], args[2]);
        if (args.Length > 3 && args[0] == "--test-erase") return Workbench.RunEraseTest(args[1], args[2], args[3]);

        // The range passes every argument after the mode name.
        if (args.Length > 1 && args[0] == "--time-menu") return MenuTiming.Run(args[1..]);
        if (args.Length > 1 && args[0] == "--test-shake") return ShakeTest.Run(args[1]);
        if (args.Length > 1 && args[0] == "--test-remote") return RemoteTest.Run(args[1]);
        if (args.Length > 2 && args[0] == "--pc-clean") return PcClean.RunElevated(args[1], args[2]);
        if (args.Length > 0 && args[0] == "--test-pc-clean") return PcCleanTest.Run();
        if (args.Length > 0 && args[0] == "--test-close") return CloseTest.Run();
        if (args.Length > 1 && args[0] == "--test-pages") return WebPageTest.Run(args[1]);
        if (args.Length > 1 && args[0] == "--test-memo") return MemoWindow.Test(args[1]);
        if (args.Length > 2 && args[0] == "--test-update") return Updater.Test(args[1], args[2]);

        // Copies each input into the output folder and extracts text from the copies. It writes
        // the elapsed milliseconds, the result fields and the text to result.txt, and returns 0 on
        // success or 1 after writing the error there.
        if (args.Length > 2 && args[0] == "--test-ocr")
        {
            try
            {
                // CreateDirectory also returns the folder when it already exists, so reruns reuse
                // it.
                var outDir = Directory.CreateDirectory(args[1]).FullName;
                string[] files = args.Skip(2).Select(f =>
                {
                    var copy = Path.Combine(outDir, Path.GetFileName(f));
                    // Copies keep only the file name, so inputs with the same name overwrite each
                    // other: a/x.png and b/x.png both become outDir/x.png, and that path is listed
                    // twice.
                    File.Copy(f, copy, overwrite: true);
                    return copy;
                })
                .ToArray();
                var watch = Stopwatch.StartNew();
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so the catch below records the real type name.
                var result = TextExtract.RunAsync(files, null, CancellationToken.None)
                    .GetAwaiter().GetResult();
                File.WriteAllText(Path.Combine(outDir, "result.txt"),
                    $"{watch.ElapsedMilliseconds} ms\n{result.Title}\n{result.Source}\n{result.Note}\n---\n{result.Text}");
                return 0;
            }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(args[1], "result.txt"), "ERROR " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        if (args.Length > 1 && args[0] == "--test-open")
            return TestOpen(args[1]);
        if (args.Length > 1 && args[0] == "--test-plugins")
            return PluginTest.Run(args[1], args.Length > 2 ? args[2] : null);
        if (args.Length > 1 && args[0] == "--test-count")
            return CountTest.Run(args[1], args.Skip(2).FirstOrDefault());
        if (args.Length > 1 && args[0] == "--test-web")
            return WebTest.Run(args[1], args.Skip(2).FirstOrDefault());
        if (args.Length > 2 && args[0] == "--faces")
        {
            try
            {
                // Each face found is written as four numbers with four decimals on its own line.
                // Any error writes the text of the exception to the same output file and returns
                // 1.
                File.WriteAllText(args[2], string.Join("\n",
                    Faces.FindAsync(args[1], 0.05).GetAwaiter().GetResult()
                        .Select(f => $"{f.X:F4} {f.Y:F4} {f.W:F4} {f.H:F4}")));
                return 0;
            }
            catch (Exception e) { File.WriteAllText(args[2], "ERROR " + e); return 1; }
        }
        if (args.Length > 2 && args[0] == "--doc-text")
        {
            try
            {
                File.WriteAllText(args[2], DocText.Read(args[1], int.MaxValue));
                return 0;
            }
            catch (Exception e)
            {
                // The error goes into the output file instead of escaping, and the exit code 1
                // marks it.
                File.WriteAllText(args[2], "ERROR " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }
        if (args.Length > 3 && args[0] == "--web-probe")
            return WebEngine.Probe(args[1], args[2], args[3]);
        if (args.Length > 1 && args[0] == "--test-pdf")
            return PdfTest.Run(args[1], args.Skip(2));

        // The plugin child mode needs more than five arguments and receives the whole array, mode
        // name included.
        if (args.Length > 5 && args[0] == "--plugin-run")
            return Plugins.RunChild(args);

        // A single argument that names an existing archive, supported or not, opens only the
        // archive window with the full path. This happens before the mutex, so archives can be
        // opened while the tray copy runs.
        if (args.Length == 1 && File.Exists(args[0]) &&
            (FileActions.IsArchive(args[0]) || FileActions.IsUnsupportedArchive(args[0])))
            return ArchiveWindow.RunStandalone(Path.GetFullPath(args[0]));

        // In self-test a second argument redirects the log file, and it does so before anything is
        // logged.
        bool selftest = args.Length > 0 && args[0] == "--selftest";
        if (selftest && args.Length > 1) Log.FilePath = args[1];
        // first is true only in the process that created the mutex. Holding it until the outer
        // finally keeps later copies out for the whole run.
        var mutex = new Mutex(initiallyOwned: true, @"ValroNor.SingleInstance", out bool first);
        try
        {
            if (!first)
            {
                // Already running: ask the first copy to show the guide
                try
                {
                    // -1 is ASFW_ANY for the Win32 call of this name: it lets the running copy
                    // bring its guide to the front, which Windows would otherwise refuse a
                    // background process.
                    Native.AllowSetForegroundWindow(-1);
                    // OpenExisting throws when the running copy has not created the event, as in
                    // self-test or before Main reaches that point. The failure is only logged, and
                    // this copy still exits with 2.
                    using var show = EventWaitHandle.OpenExisting(ShowGuideEvent);
                    show.Set();
                }
                catch (Exception e) { Log.Write("show-guide signal failed: " + e.Message); }
                // Exit codes: 2 means another copy was already running, 3 means the other-named
                // copy was found.
                return 2;
            }

            // These flags are matched anywhere in the argument list, not only in first place.
            bool welcome = args.Contains("--welcome");
            bool fromIcon = args.Contains("--from-icon");
            bool updated = args.Contains("--updated");

            // A mutex under a different name means that other copy is running. This one stops with
            // exit code 3 after a message asking the user to quit that copy from its tray icon.
            if (Mutex.TryOpenExisting(@"ClickZero.SingleInstance", out var old))
            {
                // The handle is only a probe, so it is released at once.
                old.Dispose();
                MessageBox.Show("이전 버전 퀵클릭이 켜져 있습니다.\n" +
                    "작업 표시줄 오른쪽 아래 퀵클릭 아이콘을 오른쪽 클릭 → 종료한 뒤 다시 실행해 주세요.",
                    AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                return 3;
            }

            AppData.MigrateFromOldName();

            // Set before any window exists, so every WPF window in this process draws without the
            // GPU.
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;
            // Closing the picker, the guide or a progress window never ends the program. Only
            // app.Shutdown, reached from the exit menu item or from self-test code, makes app.Run
            // return.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            // Marking the exception handled keeps the tray running after an error on the UI
            // thread; only the log records it.
            app.DispatcherUnhandledException += (_, e) =>
            {
                Log.Write("unhandled: " + e.Exception);
                e.Handled = true;
            };

            var picker = new PickerWindow();
            // The watcher's callbacks are marshalled onto the dispatcher because the picker is a
            // WPF window. Hide is queued at Background priority, below the Normal priority of show
            // and scroll, so a show or scroll already in the queue runs before the hide.
            var watcher = new DragWatcher(
                (p, layout) => app.Dispatcher.BeginInvoke(() => picker.ShowAt(p, layout)),
                direction => app.Dispatcher.BeginInvoke(() => picker.Scroll(direction)),
                () => app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(picker.Hide)),
                () => picker.MenuOpen);
            // The finally disposes the watcher whether app.Run returns or setup throws.
            try
            {
                // The picker reports dismissal and release back to the watcher, so the watcher's
                // drag state follows what happened on screen.
                picker.Dismissed += watcher.Dismiss;
                picker.Released += watcher.Release;

                var tray = new System.Windows.Forms.NotifyIcon
                {
                    Icon = AppIcon(),
                    Text = "퀵클릭 — 우클릭 대신 끌어서 놓기",
                    Visible = true,
                    ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
                };
                // Self-test starts with auto show off and receives a setter for it further down.
                watcher.AutoShow = !selftest;
                var autoShow = new System.Windows.Forms.ToolStripMenuItem("끌면 바로 표시")
                {
                    CheckOnClick = true, Checked = watcher.AutoShow
                };
                autoShow.CheckedChanged += (_, _) =>
                {
                    watcher.AutoShow = autoShow.Checked;
                    Log.Write("auto show: " + autoShow.Checked);
                };
                tray.ContextMenuStrip.Items.Add(autoShow);
                // The label shows HoldMs in seconds with one decimal; for example, 1500 ms reads
                // as 1.5.
                var hold = new System.Windows.Forms.ToolStripMenuItem($"끌다가 잠깐 멈추면 표시 ({DragWatcher.HoldMs / 1000.0:0.0}초)")
                {
                    CheckOnClick = true, Checked = watcher.HoldEnabled
                };
                hold.CheckedChanged += (_, _) =>
                {
                    watcher.HoldEnabled = hold.Checked;
                    Log.Write("hold signal: " + hold.Checked);
                };
                var shake = new System.Windows.Forms.ToolStripMenuItem("끌다가 좌우로 흔들면 표시")
                {
                    CheckOnClick = true,
                    Checked = watcher.ShakeEnabled
                };
                shake.CheckedChanged += (_, _) =>
                {
                    watcher.ShakeEnabled = shake.Checked;
                    Log.Write("shake signal: " + shake.Checked);
                };
                tray.ContextMenuStrip.Items.Add(hold);
                tray.ContextMenuStrip.Items.Add(shake);
                tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                // Reading the clipboard can throw while another process holds it. The counting
                // window then opens with empty text instead of failing.
                tray.ContextMenuStrip.Items.Add("글자수 세기", null, (_, _) =>
                    app.Dispatcher.BeginInvoke(() =>
                    {
                        var cb = "";
                        try { if (System.Windows.Clipboard.ContainsText()) cb = System.Windows.Clipboard.GetText(); }
                        catch (Exception e) { Log.Write("clipboard read failed: " + e.GetType().Name); }
                        CountWindow.OpenText(cb);
                    }));
                tray.ContextMenuStrip.Items.Add("복사한 글 번역", null, (_, _) =>
                    app.Dispatcher.BeginInvoke(() => MiniBrowser.OpenTranslate(CopiedText.Get())));
                tray.ContextMenuStrip.Items.Add("복사한 글 맞춤법 검사", null, (_, _) =>
                    app.Dispatcher.BeginInvoke(() => MiniBrowser.OpenSpeller(CopiedText.Get())));
                tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                // Runs directly in the menu handler, without a dispatcher hop.
                tray.ContextMenuStrip.Items.Add("사용법 보기", null, (_, _) => TutorialWindow.Open(picker));
                tray.ContextMenuStrip.Items.Add("홈페이지 (valronor.example)", null, (_, _) =>
                {
                    // UseShellExecute must be true for a URL to open in the default browser; .NET
                    // defaults it to false.
                    try { Process.Start(new ProcessStartInfo(HomeUrl) { UseShellExecute = true }); }
                    catch (Exception e) { Log.Write("homepage failed: " + e.Message); }
                });
                tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                // In a normal run this is the only way out: app.Run returns, and Main hides the
                // tray icon and returns the exit code.
                tray.ContextMenuStrip.Items.Add("종료", null, (_, _) => app.Shutdown());
                // Marshals to the UI thread, so the worker thread in RunJob and other background
                // code can call it. The 3000 is the balloon's display time in milliseconds.
                void NotifyBubble(string message) => app.Dispatcher.BeginInvoke(() =>
                    tray.ShowBalloonTip(3000, AppName, message, System.Windows.Forms.ToolTipIcon.Info));
                // Until this assignment, tray notices go to a no-op.
                TrayNotify = NotifyBubble;
                // Quick actions, workbench, code reading, text jobs and the prompts run on the UI
                // thread through the dispatcher. Plugin jobs are started straight from this
                // handler, and every other kind reaches RunJob, which starts its own worker.
                picker.Chosen += (option, files) =>
                {
                    if (option.Kind is ActionKind.Open or ActionKind.Properties or ActionKind.CopyFiles or ActionKind.CopyPath or ActionKind.Rename)
                    {
                        app.Dispatcher.BeginInvoke(() => RunQuick(app, option, files, NotifyBubble));
                        return;
                    }
                    if (option.Kind == ActionKind.Plugin)
                    {
                        PluginJob.Run(app, option, files, NotifyBubble);
                        return;
                    }
                    if (option.Kind == ActionKind.Workbench)
                    {
                        app.Dispatcher.BeginInvoke(() => Workbench.Open(option.Arg, files, NotifyBubble));
                        return;
                    }
                    if (option.Kind == ActionKind.ReadCode)
                    {
                        app.Dispatcher.BeginInvoke(() => ReadCodeJob(files));
                        return;
                    }
                    if (option.Kind == ActionKind.ExtractText)
                    {
                        app.Dispatcher.BeginInvoke(() => ExtractTextJob(files));
                        return;
                    }
                    if (option.Kind == ActionKind.CountText)
                    {
                        app.Dispatcher.BeginInvoke(() => CountWindow.OpenFiles(files));
                        return;
                    }
                    if (option.Kind == ActionKind.WebTranslate)
                    {
                        // Only the first picked file is sent for translation.
                        app.Dispatcher.BeginInvoke(() => FileTranslateJob(files[0]));
                        return;
                    }
                    if (option.Kind == ActionKind.Pdf && option.Arg == "lock")
                    {
                        // Locking asks for the new password before the job starts
                        app.Dispatcher.BeginInvoke(() =>
                        {
                            var what = files.Length == 1 ? Path.GetFileName(files[0]) : $"PDF {files.Length}개";
                            // A null password means the user cancelled, so no job starts.
                            var password = PasswordWindow.AskNew(app.Dispatcher, what);
                            if (password != null) RunJob(app, option, files, NotifyBubble, password);
                        });
                        return;
                    }
                    // The folder dialog opens in the folder of the first distinct archive. The
                    // chosen folder travels as Arg in a copy of the option made with `with`, so
                    // the picker's own option keeps its original Arg.
                    if (option.Kind == ActionKind.ExtractElsewhere)
                    {
                        app.Dispatcher.BeginInvoke(() =>
                        {
                            var here = FileActions.DistinctArchives(files)[0];
                            var dialog = new Microsoft.Win32.OpenFolderDialog
                            {
                                Title = "압축을 풀 폴더를 고르세요",
                                InitialDirectory = Path.GetDirectoryName(here)
                            };
                            // ShowDialog returns a nullable bool; cancel gives false, and nothing
                            // runs.
                            if (dialog.ShowDialog() == true)
                                RunJob(app, option with { Arg = dialog.FolderName }, files, NotifyBubble);
                        });
                        return;
                    }
                    // Every remaining kind, such as extraction, compression and the other PDF
                    // actions, goes through the shared job runner.
                    RunJob(app, option, files, NotifyBubble);
                };
                picker.Opened += files =>
                {
                    // Picture card opened: warm the workbench up at idle priority
                    if (files.All(f => File.Exists(f) && Photos.IsPicture(f)))
                        app.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(Workbench.Prewarm));
                };

                Log.Write("started" + (selftest ? " (selftest)" : ""));
                // Cleanup runs on the thread pool, so startup does not wait for it.
                Task.Run(Plugins.CleanOld);

                if (!selftest)
                {
                    // A second copy started from the Start menu shows the guide
                    void ShowGuide() => TutorialWindow.OnStartedByUser(picker, NotifyBubble);
                    app.Dispatcher.BeginInvoke(() =>
                    {
                        // A start from the icon without --welcome shows the guide directly. Every
                        // other start goes through the first-time path, which receives the welcome
                        // flag.
                        if (fromIcon && !welcome)
                            ShowGuide();   // they came from the icon - they want the guide
                        else
                            TutorialWindow.ShowFirstTime(picker, welcome);
                    });
                    // AutoReset makes each Set wake the waiting thread once and then reset, so
                    // each later launch shows the guide once.
                    var showGuide = new EventWaitHandle(false, EventResetMode.AutoReset, ShowGuideEvent);
                    var waitForSignal = new Thread(() =>
                    {
                        // WaitOne blocks this thread until a later copy sets the event.
                        // IsBackground lets the process end when Main returns, even though the
                        // loop never does.
                        while (showGuide.WaitOne())
                            app.Dispatcher.BeginInvoke(ShowGuide);
                    })
                    { IsBackground = true, Name = "show-guide" };
                    waitForSignal.Start();
                }

                if (selftest)
                {
                    // SelfTest drives the picker itself and receives a callback that switches the
                    // watcher's auto show.
                    SelfTest.Start(app, picker, on => watcher.AutoShow = on);
                }

                // Queued so it runs after app.Run starts the dispatcher. A welcome or updated
                // start is passed as the flag that suppresses the first peek.
                if (!selftest)
                    app.Dispatcher.BeginInvoke(() =>
                        Remote = StartRemote(app, picker, welcome || updated, fromIcon, NotifyBubble));

                if (!selftest)
                {
                    // Outside self-test the updater starts, and a start after an update announces
                    // the new version in a balloon.
                    Updater.Start(app.Dispatcher);
                    if (updated)
                    {
                        Log.Write("started after update to " + Updater.Current);
                        NotifyBubble($"퀵클릭을 {Updater.Current} 버전으로 업데이트했어요.");
                    }
                }

                // Blocks until app.Shutdown. The icon is hidden before disposal so it does not
                // stay behind in the notification area.
                int code = app.Run();
                tray.Visible = false; tray.Dispose();
                return code;
            }
            finally
            {
                watcher?.Dispose();
            }
        }
        finally
        {
            mutex?.Dispose();
        }
    }

    /// <summary>
    /// Runs on the UI thread. Any exception from these actions is logged, and the user sees the
    /// option's label, with newlines flattened to spaces, followed by a failure notice.
    /// </summary>
    static void RunQuick(Application app, PickOption option, string[] files, Action<string> notify)
    {
        try
        {
            switch (option.Kind)
            {
                case ActionKind.Open:
                    // At most FileActions.MaxOpen files are opened; the rest of the selection is
                    // ignored.
                    foreach (string file in files.Take(FileActions.MaxOpen)) Open(app, file, notify);
                    break;
                case ActionKind.Properties:
                    // 2 = SHOP_FILEPATH
                    Native.SHObjectProperties(IntPtr.Zero, 2u, files[0], null);
                    break;
                case ActionKind.CopyFiles:
                    // SetFileDropList takes a StringCollection, and the result pastes as a file
                    // copy in Explorer.
                    var paths = new System.Collections.Specialized.StringCollection();
                    paths.AddRange(files);
                    Clipboard.SetFileDropList(paths);
                    notify(files.Length == 1
                        ? "복사했습니다. 원하는 폴더에서 붙여 넣으세요."
                        : $"{files.Length}개를 복사했습니다. 원하는 폴더에서 붙여 넣으세요.");
                    break;
                case ActionKind.CopyPath:
                    // One path per line, in the order picked.
                    Clipboard.SetText(string.Join(Environment.NewLine, files));
                    Log.Write("path copied");
                    break;
                case ActionKind.Rename:
                    // A null name means the user cancelled. A rename that was made is only logged
                    // here.
                    string? newName = RenameWindow.Ask(files[0]);
                    if (newName != null) Log.Write("renamed -> " + newName);
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Write($"{option.Kind} failed: {e}");
            notify(option.Label.Replace("\n", " ") + ": 하지 못했습니다.");
        }
    }

    /// <summary>
    /// Tries the shell's default program first. On failure, an unsupported archive only gets a
    /// notice, a supported archive opens the program's own archive window, and any other existing
    /// file gets the Open With dialog. Only when none of these applies does the no-program notice
    /// appear.
    /// </summary>
    static void Open(Application app, string path, Action<string> notify)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            Log.Write("opened " + path);
        }
        catch (Exception e)
        {
            Log.Write($"open failed for {path}: {e.GetType().Name}: {e.Message}");
            if (FileActions.IsUnsupportedArchive(path))
            {
                notify(FileActions.UnsupportedMessage);
                return;
            }
            if (File.Exists(path) && FileActions.IsArchive(path))
            {
                ShowArchive(app, path, notify);
                return;
            }
            if (File.Exists(path))
            {
                // No program for this type (.iso): the standard Open with dialog
                // 5 = OAIF_ALLOW_REGISTRATION | OAIF_EXEC
                var info = new Native.OPENASINFO { pcszFile = path, oaifInFlags = 5u };
                // A non-negative result means the dialog succeeded. The other code tested below is
                // the cancel result, and both end quietly without the notice.
                int result = Native.SHOpenWithDialog(IntPtr.Zero, ref info);
                Log.Write($"open-with dialog for {path}: 0x{result:X8}");
                if (result >= 0 || result == unchecked((int)0x800704C7)) return;   // shown or cancelled
            }
            notify("이 파일을 열 프로그램이 없습니다.");
        }
    }

    /// <summary>
    /// Loads app.ico from the program folder at the system's small icon size. A missing file or a
    /// load error falls back to the generic application icon.
    /// </summary>
    static System.Drawing.Icon AppIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(path))
                return new System.Drawing.Icon(path, System.Windows.Forms.SystemInformation.SmallIconSize);
        }
        catch (Exception e) { Log.Write("app icon: " + e.Message); }
        return System.Drawing.SystemIcons.Application;
    }

    static void ShowArchive(Application app, string archive, Action<string> notify)
    {
        // Each option the window runs becomes a job on this one archive. Every message from the
        // job goes both to the window's own report and to the tray notifier.
        var window = new ArchiveWindow(archive, (option, report) =>
        {
            RunJob(app, option, new[] { archive }, message =>
            {
                report(message);
                notify(message);
            });
        });
        window.Show();
        Log.Write("archive window opened for " + archive);
    }

    /// <summary>
    /// Builds a zip with one text entry, opens it through Open, and checks the outcome once the
    /// dispatcher is idle. An archive window means the fallback ran; a matching log line means the
    /// shell opened it. The result goes to report.txt, and the exit code is 0 on pass, 1 otherwise.
    /// </summary>
    static int TestOpen(string folder)
    {
        string zip = Path.Combine(Directory.CreateDirectory(folder).FullName, @"열기시험.zip");
        // ZipFile.Open in Create mode fails if the file exists, so any earlier run's zip is
        // removed first.
        File.Delete(zip);
        using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(@"안에 든 파일.txt").Open())) writer.Write("hello");

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        string result = "";
        int code = 1;
        app.Dispatcher.BeginInvoke(() =>
        {
            var notices = new List<string>();
            Open(app, zip, notices.Add);
            // ApplicationIdle runs after the work queued by Open, so a window it opened already
            // exists when checked.
            app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                var window = app.Windows.OfType<ArchiveWindow>().FirstOrDefault();
                // Depends on Open logging "opened " followed by the same path, and only the last
                // 20 log lines are searched.
                bool reached = File.ReadLines(Log.FilePath).Reverse().Take(20)
                    .Any(l => l.Contains("opened " + zip));
                if (window != null)
                {
                    result = "PASS no program for .zip on this PC -> ValroNor's archive window opened";
                    code = 0;
                    window.Close();
                }
                else if (reached)
                {
                    result = "PASS Windows opened it with the program set for .zip";
                    code = 0;
                }
                else
                {
                    result = "FAIL nothing opened" + (notices.Count > 0 ? " (notice: " + string.Join(" / ", notices) + ")" : "");
                }
                app.Shutdown();
            }));
        });
        app.Run();
        File.WriteAllText(Path.Combine(folder, "report.txt"), result + Environment.NewLine, System.Text.Encoding.UTF8);
        Log.Write("open test: " + result);
        return code;
    }

    /// <summary>
    /// Reads the clipboard text and refuses it when blank or longer than 30000 characters, with a
    /// notice in each case. A kind of "translate" runs translation; any other value runs the
    /// spelling check.
    /// </summary>
    internal static void TextJob(string kind, Action<string> notify)
    {
        string text = "";
        // A clipboard held by another process throws; the text then stays empty and the copy-first
        // notice appears.
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); }
        catch (Exception e) { Log.Write("clipboard read failed: " + e.GetType().Name); }
        if (string.IsNullOrWhiteSpace(text))
        {
            notify("먼저 글을 복사하세요 (Ctrl+C).");
            return;
        }
        if (text.Length > 30000) { notify("글이 너무 깁니다 (3만 자까지)."); return; }
        if (kind == "translate")
            ResultCard.Run("번역", "Google 번역", $"Google 번역에서 받는 중… ({text.Length:N0}자)",
                ct => WebJobs.TranslateAsync(text, null, ct));
        else
            ResultCard.Run("맞춤법 검사", "네이버 맞춤법 검사기", $"네이버 맞춤법 검사기에서 받는 중… ({text.Length:N0}자)",
                ct => WebJobs.SpellAsync(text, null, ct));
    }

    internal static void ReadCodeJob(string[] files) =>
        // QR / barcode in the pictures, read on this PC
        ResultCard.Run("QR·바코드 읽기", "이 PC",
            files.Length == 1 ? $"「{Path.GetFileName(files[0])}」에서 코드 찾는 중…" : $"사진 {files.Length}장에서 코드 찾는 중…",
            ct => CodeRead.RunAsync(files, ct));

    internal static void ExtractTextJob(string[] files)
    {
        // The title names the file for one file and gives the count for several.
        string title = files.Length == 1
            ? $"「{Path.GetFileName(files[0])}」 글자 읽는 중…"
            : $"파일 {files.Length}개 글자 읽는 중…";
        ResultCard? card = null;
        // card is assigned only when Run returns, so progress reported before then finds it null
        // and is dropped.
        card = ResultCard.Run("글자 추출", "이 PC", title, ct =>
            TextExtract.RunAsync(files, page => card?.Progress(page), ct));
    }

    /// <summary>Sends one file to Google Translate after asking first</summary>
    internal static void FileTranslateJob(string file)
    {
        // Whether the file counts as a picture depends only on its extension being in
        // WebJobs.ImageExts. That choice sets the wording of the consent prompt and the card
        // title.
        bool image = WebJobs.ImageExts.Contains(Path.GetExtension(file));
        // Nothing is sent when the user declines.
        if (!SendNoticeWindow.Confirm("Google 번역", "translate.google.co.kr", image ? "사진" : "파일")) return;
        string name = Path.GetFileName(file);
        ResultCard.Run(image ? "사진 번역" : "문서 번역", "Google 번역",
            $"「{name}」 Google 번역에서 받는 중…",
            ct => WebJobs.TranslateFileAsync(file, ct));
    }

    /// <summary>
    /// Does the work on a thread-pool task and ends with one call to notify from that thread. A
    /// progress window appears only if the work is still running 700 ms after start, and a timer
    /// refreshes it every 150 ms. The worker and the UI thread share progress and finished through
    /// Volatile reads and writes, and the optional secret is passed only to PDF tools.
    /// </summary>
    internal static void RunJob(Application app, PickOption option, string[] files, Action<string> notify,
        string? secret = null)
    {
        // One source serves both the progress window's cancel and every job's token.
        var cancel = new CancellationTokenSource();
        ProgressWindow? window = null;
        double progress = 0;
        int finished = 0;
        // Set on the UI thread while a password or page prompt is open: its ShowDialog keeps the
        // dispatcher running, and the refresh tick must not show the window over the entry box.
        bool prompting = false;
        // Extraction: each archive once, however many of its parts were picked
        bool archives = option.Kind is ActionKind.ExtractHere or ActionKind.ExtractToDesktop or ActionKind.ExtractElsewhere or ActionKind.ExtractSmart or ActionKind.ExtractToFolder;
        // Compress, "Make PDF" and HEIC folders take the whole batch in one call
        bool singleton = option.Kind is ActionKind.Compress or ActionKind.MakePdf or ActionKind.FolderToJpg;
        // PDF merge: several PDFs in, one PDF out - also a single run
        bool pdf = option.Kind == ActionKind.Pdf;
        // Batch kinds and PDF merge make one call with every item, so the loop stops after its
        // first pass.
        bool together = singleton || (pdf && option.Arg == "merge");
        var notes = new List<string>();
        // Archive kinds work on distinct archives; every other kind uses the picked files as they
        // are.
        var items = archives ? FileActions.DistinctArchives(files).ToArray() : files;
        // The fallback title covers every extraction kind, naming the archive for one item and
        // counting for several.
        string title = option.Kind switch
        {
            ActionKind.Compress => "압축하는 중…",
            ActionKind.MakePdf => "PDF 만드는 중…",
            ActionKind.Pdf => PdfTools.Label(option.Arg),
            ActionKind.StripLocation => "위치정보 지우는 중…",
            ActionKind.FolderToJpg => "HEIC 사진을 JPG로 바꾸는 중…",
            _ => items.Length == 1
                ? $"「{Path.GetFileName(items[0])}」 푸는 중…"
                : $"압축 파일 {items.Length}개 푸는 중…"
        };
        // Starts disabled; only the 700 ms delay timer enables it. The window is created on the
        // first tick, so a job that finishes early never builds one.
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(150),
            System.Windows.Threading.DispatcherPriority.Normal, (_, _) =>
        {
            // A finished job or an open prompt makes the tick do nothing, so the window cannot
            // reappear over a dialog or after the work ends.
            if (Volatile.Read(ref finished) != 0 || prompting) return;
            window ??= new ProgressWindow(title, cancel);
            if (!window.IsVisible) window.Show();
            window.SetValue(Volatile.Read(ref progress));
        }, app.Dispatcher)
        { IsEnabled = false };
        // Only for real work: a small picture, or archives with an empty
        // list, finishes too fast to be worth a window and would flicker.
        // The delay timer is created on the UI thread: a dispatcher timer
        // created from a worker thread is never serviced by the UI loop.
        app.Dispatcher.BeginInvoke(() =>
        {
            new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(700),
                System.Windows.Threading.DispatcherPriority.Normal, (s, _) =>
            {
                ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                // The refresh starts only if the work is still running when the delay ends.
                if (Volatile.Read(ref finished) == 0) timer.Start();
            }, app.Dispatcher);
        });
        Task.Run(() =>
        {
            var done = new List<string>();
            int failed = 0, skipped = 0, found = 0;
            bool cancelled = false;
            string? reason = null;
            for (int i = 0; i < items.Length && !cancelled; i++)
            {
                // Each item fills an equal slice of the bar: with 4 items, item index 2 at half
                // done gives (2 + 0.5) / 4 = 0.625. In a batch call count is 1, so the job's own
                // value fills the whole bar, and the clamp keeps a stray value inside its slice.
                int index = i, count = together ? 1 : items.Length;
                var job = new Job
                {
                    Token = cancel.Token,
                    Progress = p => Volatile.Write(ref progress, (index + Math.Clamp(p, 0, 1)) / count),
                    AskPassword = (name, retry) =>
                    {
                        // The window must not cover the entry box
                        timer.Dispatcher.Invoke(() => { prompting = true; window?.Hide(); });
                        // The synchronous Invoke above hides the window before the prompt opens.
                        // PDF files get their own password prompt.
                        string? value = pdf ? PasswordWindow.AskPdf(app.Dispatcher, name, retry)
                                            : PasswordWindow.Ask(app.Dispatcher, name, retry);
                        // The window comes back only if the refresh timer is running, so a prompt
                        // that appears within the first 700 ms leaves no window behind.
                        timer.Dispatcher.Invoke(() => { prompting = false; if (window != null && timer.IsEnabled) window.Show(); });
                        return value;
                    },
                    AskPages = (name, length) =>
                    {
                        timer.Dispatcher.Invoke(() => { prompting = true; window?.Hide(); });
                        var choice = PagesWindow.Ask(app.Dispatcher, name, length);
                        timer.Dispatcher.Invoke(() => { prompting = false; if (window != null && timer.IsEnabled) window.Show(); });
                        return choice;
                    }
                };
                try
                {
                    // A null result means the item had nothing to do and counts as skipped.
                    string? made = option.Kind switch
                    {
                        ActionKind.Compress => FileActions.Compress(items, job, option.Arg == "7z"),
                        ActionKind.MakePdf => Photos.MakePdf(items, job),
                        ActionKind.Pdf => PdfTools.Run(option.Arg, together ? items : new[] { items[i] }, job, secret, notes.Add),
                        // A fresh copy: the original is never touched
                        ActionKind.StripLocation => Photos.StripLocation(items[i]),
                        ActionKind.FolderToJpg => Photos.FoldersHeicToJpg(items, job, out found).ToString(),
                        _ => FileActions.Extract(items[i], option.Kind, job, option.Arg)
                    };
                    // In a batch call a skip ends the loop; otherwise the next item follows.
                    if (made == null) { skipped++; Log.Write($"{option.Kind}: {items[i]} nothing to do, skipped"); if (together) break; continue; }
                    done.Add(made);
                    Log.Write($"{option.Kind} -> {made}");
                    if (together) break;
                }
                catch (Exception e) when (e is OperationCanceledException or UserCancelledException)
                {
                    // Only OperationCanceledException stops the whole loop. UserCancelledException
                    // counts as a failure for this one item, and the loop moves on to the next,
                    // unless the whole batch went in this one call.
                    cancelled = e is OperationCanceledException;
                    Log.Write($"{option.Kind} cancelled for {items[i]}");
                    if (!cancelled) failed++;
                    if (together) break;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Write($"{option.Kind} failed for {items[i]}: {e}");
                    // Only the first user-facing message is kept, and it replaces the generic
                    // failure summary.
                    if (e is UserMessageException && reason == null) reason = e.Message;
                    if (together) break;
                }
            }
            // Set before the close is queued, so a tick already in the queue returns early instead
            // of reopening the window.
            Volatile.Write(ref finished, 1);
            // The timer and window belong to the UI thread, so stopping and closing go through the
            // dispatcher.
            app.Dispatcher.BeginInvoke(() => { timer.Stop(); window?.Close(); });
            string msg = option.Kind switch
            {
                ActionKind.MakePdf => done.Count == 1 ? $"「{Path.GetFileName(done[0])}」을(를) 만들었습니다." : "PDF를 만들지 못했습니다.",
                ActionKind.StripLocation => done.Count > 0 ? $"위치정보를 지운 사본 {done.Count}개를 만들었습니다." : "",
                ActionKind.FolderToJpg => found == 0
                    // Nothing to convert is not a failure: say so, no error count
                    ? $"이 폴더에는 HEIC 사진이 없습니다."
                    : "HEIC 사진 " + (done.FirstOrDefault() ?? "0") + "장을 JPG로 바꿨습니다. 원본은 그대로입니다.",
                ActionKind.ExtractElsewhere => $"압축 파일 {done.Count}개를 「{Path.GetFileName(option.Arg.TrimEnd('\\'))}」에 풀었습니다.",
                ActionKind.Compress => done.Count == 1 ? $"「{Path.GetFileName(done[0])}」(으)로 압축했습니다." : "압축하지 못했습니다.",
                ActionKind.ExtractToDesktop =>
                    done.Count > 0 && done.All(FileActions.IsPractice) ? "연습용 파일이라 연습 폴더에 풀었습니다."
                    : $"압축 파일 {done.Count}개를 바탕화면에 풀었습니다.",
                _ => $"압축 파일 {done.Count}개를 풀었습니다."
            };
            // For one PDF or a merge, the message is the last note the PDF tools reported, or
            // empty if there was none. For several separate PDFs it is a count of those done.
            if (pdf) msg = items.Length == 1 || together ? (notes.LastOrDefault() ?? "") : $"PDF {done.Count}개 완료.";
            // Several PDFs done and some skipped: add the last note to the summary
            if (pdf && skipped > 0 && items.Length > 1 && !together)
                msg += notes.Count > 0 ? " " + notes[^1] : "";
            // Outside PDF kinds, skipped items add a sentence to the summary. Photos without
            // location data get their own wording, and Trim removes the leading space when the
            // summary itself was empty.
            if (skipped > 0 && !pdf)
            {
                msg = (msg + (option.Kind == ActionKind.StripLocation
                    ? $" 위치정보가 없는 사진 {skipped}장은 그대로 두었습니다."
                    : $" {skipped}개는 할 일이 없어 그대로 두었습니다.")).Trim();
            }
            // Cancel takes precedence, then failures carrying a reason, then plain failures. For
            // example, 5 archives with 3 done and 2 failed without a reason give a count of 3 done
            // and 2 failed, plus the option's label.
            if (cancelled) notify("취소했습니다. 만들던 파일은 남기지 않았습니다.");
            else if (failed > 0 && reason != null)
                notify(done.Count > 0 ? $"{done.Count}개 완료, {failed}개 실패. {reason}" : reason);
            else notify(failed == 0 ? msg : $"{done.Count}개 완료, {failed}개 실패 ({option.Label.Replace("\n", " ")})");
        });
    }

    /// <summary>Null until the remote window has started</summary>
    internal static ClockSpot? ClockSpotForUpdate => _clockSpot;

    /// <summary>
    /// Holds how many times the peek has been shown, as plain text.
    /// </summary>
    static readonly string PeekCountPath = Path.Combine(AppData.Dir, "remote-peeks");

    /// <summary>
    /// Creates the clock spot and the remote window, and may schedule one peek at the clock's
    /// place. Any exception here is logged, and the program runs on without the remote window.
    /// </summary>
    static RemoteWindow? StartRemote(Application app, PickerWindow picker, bool welcome, bool fromIcon, Action<string> notify)
    {
        try
        {
            _clockSpot = new ClockSpot(app.Dispatcher);
            var remote = new RemoteWindow(_clockSpot, notify, picker);
            _clockSpot.Start();
            // The peek shows at most three times, unless started from the icon
            int peeks = 0;
            // A missing or unreadable file leaves peeks at 0, and text that does not parse also
            // gives 0.
            try { int.TryParse(File.ReadAllText(PeekCountPath), out peeks); } catch { }
            if (!welcome && (fromIcon || peeks < 3))
            {
                // Wait until the clock's place can be read, then peek there once
                int tries = 0;
                // Polls every 500 ms; after 20 failed tries, about ten seconds, it gives up.
                var wait = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                wait.Tick += (_, _) =>
                {
                    if (++tries > 20) { wait.Stop(); return; }   // give up: stay invisible
                    if (!_clockSpot.TryClock(out var spot)) return;
                    wait.Stop();
                    // Dragging a file over the screen: the peek must
                    // not start underneath what the person is holding
                    if (ClockSpot.IsBusy || TutorialWindow.IsOpen || TutorialWindow.Coming) return;
                    remote.Peek(spot, TimeSpan.FromSeconds(3));
                    if (!fromIcon)
                        try { File.WriteAllText(PeekCountPath, (peeks + 1).ToString()); } catch { }
                };
                wait.Start();
            }
            // After every tutorial close, the remote window is shown at Background priority, after
            // the close itself has finished.
            TutorialWindow.AfterClose += () => app.Dispatcher.BeginInvoke(remote.ShowAfterTutorial,
                System.Windows.Threading.DispatcherPriority.Background);
            Log.Write("remote ready");
            return remote;
        }
        catch (Exception e)
        {
            Log.Write("remote not started: " + e.GetType().Name);
            return null;
        }
    }
}
