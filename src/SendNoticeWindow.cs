/*
 * Shows a one-time modal notice before a file is handed to a named external source, and records
 * agreement per source in a flag file under AppData.Dir. Confirm returns true at once if the flag
 * exists. Otherwise it shows the dialog and writes the flag only when the user agrees.
 */
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace ValroNor;

/// <summary>
/// Tells the user, once, where their files go before they go there. Agreeing is
/// remembered in a flag file; declining sends nothing and creates nothing.
/// </summary>
internal sealed class SendNoticeWindow : Window
{
    private SendNoticeWindow(string source, string host, string what)
    {
        Title = source + "(으)로 보내기 - 퀵클릭";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = true;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Panel;
        BorderBrush = Ui.Track;
        BorderThickness = new Thickness(1);

        var ok = Ui.Button("보내기", accent: true);
        var no = Ui.Button("보내지 않기", accent: false);
        // Enter triggers the send button and Escape the decline button; setting DialogResult
        // closes the window shown with ShowDialog.
        ok.IsDefault = true;
        no.IsCancel = true;
        ok.Click += (_, _) => DialogResult = true;
        no.Click += (_, _) => DialogResult = false;

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(no);
        buttons.Children.Add(ok);

        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
        root.Children.Add(Ui.Label($"이 {what}은(는) {source}(으)로 보내집니다", 15, Ui.Text));
        var detail = Ui.Label(
            $"번역은 {source}({host})이 합니다. 파일은 그곳으로만 가고, 퀵클릭 서버로는 보내지 않습니다. 번역한 결과는 원본 옆에 따로 저장되고 원본은 그대로입니다.",
            13, Ui.Dim);
        detail.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(detail);
        var again = Ui.Label("보내기를 누르면 다음부터는 묻지 않습니다.", 12, Ui.Dim);
        again.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(again);
        root.Children.Add(buttons);
        Content = root;

        // The window has no title bar, so dragging anywhere on it moves it.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
        Loaded += (_, _) => Activate();
    }

    /// <summary>
    /// Any source whose name contains the literal "Google" shares one fixed flag name; every other
    /// source gets the first 8 hex digits of the SHA-256 of its UTF-8 name, lowercased, so the name
    /// is the same on every run.
    /// </summary>
    private static string Flag(string source) => Path.Combine(
        AppData.Dir, "send-ok-" + (source.Contains("Google") ? "google" : StableId(source)));

    private static string StableId(string source) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..8].ToLowerInvariant();

    /// <summary>True if it is fine to go ahead — asked once, remembered after.</summary>
    public static bool Confirm(string source, string host, string what)
    {
        string flag = Flag(source);
        // Only the presence of the file matters; its contents are never read.
        if (File.Exists(flag)) return true;

        bool ok = new SendNoticeWindow(source, host, what).ShowDialog() == true;
        if (ok)
        {
            try
            {
                Directory.CreateDirectory(AppData.Dir);
                // Stores the current time in sortable "s" format; if this write fails, the error
                // is only logged, the call still returns true, and the notice shows again next
                // time.
                File.WriteAllText(flag, DateTime.Now.ToString("s"));
            }
            catch (Exception e) { Log.Write("send notice flag: " + e.GetType().Name); }
        }
        Log.Write("send notice: " + (ok ? "agreed" : "declined"));
        return ok;
    }
}
