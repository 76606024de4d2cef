using System.Text;

namespace ValroNor;

/// <summary>
/// Drives the drag watcher's gesture logic with made-up samples, with no hook, timer or window:
/// a shake, jitter, a hold, the always-open shelf, and the end of a drag.
/// </summary>
internal static class ShakeTest
{
    public static int Run(string folder)
    {
        var report = new StringBuilder();
        int failures = 0;
        void Check(bool ok, string what)
        {
            if (!ok) failures++;
            report.AppendLine((ok ? "PASS" : "FAIL") + " " + what);
            Log.Write("shake test: " + (ok ? "PASS " : "FAIL ") + what);
        }

        var fired = new List<PickerLayout>();
        // The watchers are not disposed: Dispose posts to the hook thread, which the test
        // constructor never starts.
        DragWatcher Watcher() => new((_, layout) => fired.Add(layout), () => false);
        Native.POINT At(int x, int y) => new() { X = x, Y = y };

        // Left and right legs of 40 px, 40 ms apart: the turns all fall within the shake window.
        try
        {
            fired.Clear();
            var w = Watcher();
            long t = 0;
            w.Step(true, true, At(500, 300), t);
            for (int i = 1; i <= 2 * (DragWatcher.ShakeTurns + 1) && fired.Count == 0; i++)
                w.Step(true, true, At(i % 2 == 1 ? 540 : 500, 300), t += 40);
            Check(fired.SequenceEqual([PickerLayout.Shake]), $"shake of {DragWatcher.ShakeTurns} turns gives Shake");
            for (int i = 0; i < 8; i++) w.Step(true, true, At(i % 2 == 0 ? 540 : 500, 300), t += 40);
            Check(fired.Count == 1, "a shown shelf is not shown again in the same drag");
            w.Step(false, false, null, t += 10);
            w.Step(true, true, At(500, 300), t += 10);
            for (int i = 1; i <= 2 * (DragWatcher.ShakeTurns + 1) && fired.Count == 1; i++)
                w.Step(true, true, At(i % 2 == 1 ? 540 : 500, 300), t += 40);
            Check(fired.Count == 2, "after release, a new drag can shake again");
        }
        catch (Exception e) { failures++; report.AppendLine("FAIL shake threw " + e); }

        // Jitter: legs shorter than ShakeLeg never count as turns, however many.
        try
        {
            fired.Clear();
            var w = Watcher();
            long t = 0;
            for (int i = 0; i < 40; i++) w.Step(true, true, At(500 + (i % 2) * (DragWatcher.ShakeLeg - 10), 300), t += 20);
            Check(fired.Count == 0, "jitter gives nothing");
            // Wide legs spread out over more than the window are a slow wander, not a shake.
            for (int i = 0; i < 6; i++) w.Step(true, true, At(i % 2 == 0 ? 600 : 500, 300), t += DragWatcher.ShakeWindowMs);
            Check(fired.Count == 0, "slow back-and-forth gives nothing");
        }
        catch (Exception e) { failures++; report.AppendLine("FAIL jitter threw " + e); }

        // Hold: off by default; when on, a long step arms it and standing still fires it.
        try
        {
            fired.Clear();
            var w = Watcher();
            long t = 0;
            w.Step(true, true, At(100, 100), t);
            w.Step(true, true, At(200, 100), t += 20);
            for (int i = 0; i < 10; i++) w.Step(true, true, At(200, 101), t += 100);
            Check(fired.Count == 0, "hold is off unless HoldEnabled");
            w.Step(false, false, null, t += 10);

            w.HoldEnabled = true;
            w.Step(true, true, At(100, 100), t += 10);
            w.Step(true, true, At(200, 100), t += 20);
            w.Step(true, true, At(201, 101), t += DragWatcher.HoldMs / 2);
            Check(fired.Count == 0, "no hold before HoldMs");
            w.Step(true, true, At(201, 101), t += DragWatcher.HoldMs);
            Check(fired.SequenceEqual([PickerLayout.Hold]), "standing still gives Hold");
        }
        catch (Exception e) { failures++; report.AppendLine("FAIL hold threw " + e); }

        // Always-open shelf: Auto once per drag, and the drag ends when the button is up.
        try
        {
            fired.Clear();
            var w = Watcher();
            w.AutoShow = true;
            long t = 0;
            w.Step(true, true, At(300, 300), t);
            w.Step(true, true, At(310, 300), t += 20);
            Check(fired.SequenceEqual([PickerLayout.Auto]), "AutoShow gives Auto at once");
            for (int i = 0; i < 10; i++) w.Step(true, true, At(300 + i * 3, 300), t += 20);
            Check(fired.Count == 1, "Auto comes once a drag");
            w.Step(false, false, null, t += 10);
            w.Step(true, true, At(300, 300), t += 20);
            Check(fired.Count == 2, "release ends the drag: the next one gets Auto again");
        }
        catch (Exception e) { failures++; report.AppendLine("FAIL auto threw " + e); }

        // A sample outside an OLE drag never shows anything.
        try
        {
            fired.Clear();
            var w = Watcher();
            long t = 0;
            for (int i = 0; i < 20; i++) w.Step(true, false, At(i % 2 == 0 ? 540 : 500, 300), t += 40);
            Check(fired.Count == 0, "a plain button press without a drag gives nothing");
        }
        catch (Exception e) { failures++; report.AppendLine("FAIL no-drag threw " + e); }

        report.AppendLine($"{failures} failed");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString());
        return failures;
    }
}
