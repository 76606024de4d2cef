using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValroNor;

/// <summary>
/// The grid's 이름 바꾸기: a box with the current name. OK renames the file or folder in place and
/// gives back the new name; a problem is shown in the box and the name can be typed again.
/// </summary>
internal static class RenameWindow
{
    private static readonly Brush Warn = Ui.Frozen(Color.FromRgb(0xFF, 0x8A, 0x80));
    private static readonly Brush Box = Ui.Frozen(Color.FromRgb(0x25, 0x27, 0x2E));

    /// <summary>Runs on the UI thread. null when cancelled or when the name was left as it was.</summary>
    public static string? Ask(string path)
    {
        // A dropped folder may end in a separator, which would leave no name to show.
        path = path.TrimEnd('\\', '/');
        bool folder = Directory.Exists(path);
        string oldName = Path.GetFileName(path);
        string dir = Path.GetDirectoryName(path)!;

        var w = Ui.Dialog("이름 바꾸기", 420);

        var field = new TextBox
        {
            Text = oldName, FontFamily = Ui.Font, FontSize = 16, Padding = new Thickness(8, 6, 8, 6),
            Background = Box, Foreground = Ui.Text, CaretBrush = Ui.Text, BorderBrush = Ui.Track,
            Margin = new Thickness(0, 10, 6, 6),
        };
        var error = Ui.Label("", 12.5, Warn);
        error.Visibility = Visibility.Collapsed;
        void Problem(string text)
        {
            error.Text = text;
            error.Visibility = Visibility.Visible;
            field.Focus();
        }

        string? renamed = null;
        var ok = Ui.Button("바꾸기", accent: true);
        var no = Ui.Button("취소");
        ok.IsDefault = true;
        no.IsCancel = true;
        ok.Click += (_, _) =>
        {
            string name = field.Text.Trim();
            if (name.Length == 0) { Problem("이름을 적어 주세요."); return; }
            // Windows drops trailing dots itself, which would give a name other than the one typed.
            if (name.EndsWith('.')) { Problem("이름은 마침표(.)로 끝날 수 없어요."); return; }
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { Problem("이름에는 \\ / : * ? \" < > | 를 쓸 수 없어요."); return; }
            if (name == oldName) { w.DialogResult = false; return; }
            string target = Path.Combine(dir, name);
            // A change of capitals only names the same file, which is not a clash.
            bool sameFile = string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase);
            if (!sameFile && (File.Exists(target) || Directory.Exists(target)))
            { Problem("같은 이름이 이미 있어요."); return; }
            try
            {
                if (folder) Directory.Move(path, target);
                else File.Move(path, target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Write("rename failed: " + e.GetType().Name);
                Problem(e is UnauthorizedAccessException
                    ? "이름을 바꿀 권한이 없어요."
                    : "이름을 바꾸지 못했어요. 다른 프로그램이 쓰고 있으면 닫은 뒤 다시 해 주세요.");
                return;
            }
            renamed = name;
            w.DialogResult = true;
        };

        var body = Ui.DialogBody(w, folder ? "폴더 이름 바꾸기" : "파일 이름 바꾸기", no, ok);
        body.Children.Add(field);
        body.Children.Add(error);
        w.Loaded += (_, _) =>
        {
            field.Focus();
            // As in Explorer, the name is selected without its extension so typing keeps the type.
            int dot = folder ? -1 : oldName.LastIndexOf('.');
            field.Select(0, dot > 0 ? dot : oldName.Length);
        };

        w.ShowDialog();
        return renamed;
    }
}
