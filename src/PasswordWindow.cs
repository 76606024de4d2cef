using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>
/// The password prompts: the one an archive or a locked PDF asks for, and the new one a PDF gets
/// locked with. Jobs ask from worker threads and windows from the UI thread, so each prompt runs
/// through the dispatcher and blocks the caller until it is answered. null means cancelled.
/// </summary>
internal static class PasswordWindow
{
    private static readonly Brush Warn = Ui.Frozen(Color.FromRgb(0xFF, 0x8A, 0x80));
    private static readonly Brush Box = Ui.Frozen(Color.FromRgb(0x25, 0x27, 0x2E));

    public static string? Ask(Dispatcher dispatcher, string archiveName, bool retry) =>
        dispatcher.Invoke(() => Prompt("압축 파일 암호", $"「{archiveName}」은(는) 암호가 걸려 있어요.",
            "암호를 입력하세요.", retry ? "암호가 맞지 않아요. 다시 입력해 주세요." : null, twice: false));

    public static string? AskPdf(Dispatcher dispatcher, string name, bool retry) =>
        dispatcher.Invoke(() => Prompt("PDF 비밀번호", $"「{name}」은(는) 비밀번호가 걸린 PDF예요.",
            "비밀번호를 입력하세요.", retry ? "비밀번호가 맞지 않아요. 다시 입력해 주세요." : null, twice: false));

    /// <summary>Typed twice: a slip in a password nobody can see would lock the file for good.</summary>
    public static string? AskNew(Dispatcher dispatcher, string what) =>
        dispatcher.Invoke(() => Prompt("비밀번호 걸기", $"{what}에 걸 비밀번호를 정하세요.",
            "잊으면 열 수 없으니 두 번 입력해 주세요.", null, twice: true));

    private static string? Prompt(string title, string heading, string detail, string? wrong, bool twice)
    {
        var w = Ui.Dialog(title, 380);

        var first = Field();
        var second = Field();
        var error = Ui.Label(wrong ?? "", 12.5, Warn);
        error.Visibility = wrong == null ? Visibility.Collapsed : Visibility.Visible;

        var ok = Ui.Button("확인", accent: true);
        var no = Ui.Button("취소");
        ok.IsDefault = true;
        // IsCancel makes Esc close the dialog as cancelled.
        no.IsCancel = true;
        ok.Click += (_, _) =>
        {
            // An empty password opens nothing and locks nothing, so OK waits for one.
            if (first.Password.Length == 0) { first.Focus(); return; }
            if (twice && first.Password != second.Password)
            {
                error.Text = "두 비밀번호가 달라요. 다시 입력해 주세요.";
                error.Visibility = Visibility.Visible;
                second.Clear();
                second.Focus();
                return;
            }
            w.DialogResult = true;
        };

        var body = Ui.DialogBody(w, heading, no, ok);
        var sub = Ui.Label(detail, 13, Ui.Dim);
        sub.Margin = new Thickness(0, 6, 6, 8);
        body.Children.Add(sub);
        body.Children.Add(first);
        if (twice)
        {
            var again = Ui.Label("한 번 더", 12.5, Ui.Dim);
            again.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(again);
            body.Children.Add(second);
        }
        body.Children.Add(error);
        w.Loaded += (_, _) => first.Focus();

        bool given = w.ShowDialog() == true;
        Log.Write("password prompt: " + (given ? "answered" : "cancelled"));
        return given ? first.Password : null;
    }

    private static PasswordBox Field() => new()
    {
        FontFamily = Ui.Font, FontSize = 16, Padding = new Thickness(8, 6, 8, 6),
        Background = Box, Foreground = Ui.Text, CaretBrush = Ui.Text, BorderBrush = Ui.Track,
        Margin = new Thickness(0, 4, 6, 6),
    };
}
