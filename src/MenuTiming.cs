using System.Diagnostics;

namespace ValroNor;

/// <summary>
/// Times how long the grid takes to build for a selection, since the picker must appear the
/// moment a drag starts. Cold is the first build, warm the median of the next ones.
/// </summary>
internal static class MenuTiming
{
    public static int Run(string[] files)
    {
        try
        {
            var watch = Stopwatch.StartNew();
            FileActions.GridFor(files);
            double cold = watch.Elapsed.TotalMilliseconds;
            var warm = new List<double>();
            for (int i = 0; i < 9; i++)
            {
                watch.Restart();
                FileActions.GridFor(files);
                warm.Add(watch.Elapsed.TotalMilliseconds);
            }
            warm.Sort();
            string line = $"time-menu: {files.Length} file(s), cold {cold:F1} ms, warm {warm[warm.Count / 2]:F1} ms";
            Log.Write(line);
            Console.WriteLine(line);
            return 0;
        }
        catch (Exception e)
        {
            Log.Write("time-menu failed: " + e.GetType().Name);
            Console.WriteLine("time-menu failed: " + e.Message);
            return 1;
        }
    }
}
