using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>
/// What splitting a PDF should do: every page on its own, the typed ranges, or the PDF without the
/// typed pages. Asked from the job's worker thread, so the prompt runs through the dispatcher.
/// </summary>
internal static class PagesWindow
{
    private static readonly Brush Warn = Ui.Frozen(Color.FromRgb(0xFF, 0x8A, 0x80));
    private static readonly Brush Box = Ui.Frozen(Color.FromRgb(0x25, 0x27, 0x2E));

    /// <summary>null when cancelled. Typed ranges are checked here, so the job gets only valid ones.</summary>
    public static PageChoice? Ask(Dispatcher dispatcher, string fileName, int pageCount) =>
        dispatcher.Invoke(() => Prompt(fileName, pageCount));

    private static PageChoice? Prompt(string fileName, int pageCount)
    {
        var w = Ui.Dialog("PDF 나누기", 420);

        RadioButton Choice(string text, bool on) => new()
        {
            Content = text, IsChecked = on, GroupName = "mode", FontFamily = Ui.Font, FontSize = 14,
            Foreground = Ui.Text, Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand,
        };
        var each = Choice($"한 쪽씩 모두 나누기 (PDF {pageCount}개)", true);
        var ranges = Choice("입력한 쪽끼리 나누기 (범위마다 PDF 하나)", false);
        var remove = Choice("입력한 쪽 빼기 (나머지로 PDF 하나)", false);

        var field = new TextBox
        {
            FontFamily = Ui.Font, FontSize = 15, Padding = new Thickness(8, 5, 8, 5),
            Background = Box, Foreground = Ui.Text, CaretBrush = Ui.Text, BorderBrush = Ui.Track,
            Margin = new Thickness(0, 12, 6, 2),
        };
        var hint = Ui.Label($"예: 1-3, 5 (이 PDF는 1~{pageCount}쪽)", 12, Ui.Dim);
        var error = Ui.Label("", 12.5, Warn);
        error.Visibility = Visibility.Collapsed;

        void ModeChanged()
        {
            error.Visibility = Visibility.Collapsed;
            if (each.IsChecked != true) field.Focus();
        }
        each.Checked += (_, _) => ModeChanged();
        ranges.Checked += (_, _) => ModeChanged();
        remove.Checked += (_, _) => ModeChanged();
        // Every-page mode ignores the box, so going to the box picks the first mode that reads it.
        field.GotKeyboardFocus += (_, _) => { if (each.IsChecked == true) ranges.IsChecked = true; };

        PageChoice? choice = null;
        var ok = Ui.Button("확인", accent: true);
        var no = Ui.Button("취소");
        ok.IsDefault = true;
        no.IsCancel = true;
        ok.Click += (_, _) =>
        {
            if (each.IsChecked == true)
            {
                choice = new PageChoice(PageMode.EachPage, new());
                w.DialogResult = true;
                return;
            }
            var parsed = PdfTools.ParseRanges(field.Text, pageCount, out var why);
            if (parsed == null)
            {
                error.Text = why ?? "";
                error.Visibility = Visibility.Visible;
                field.Focus();
                return;
            }
            choice = new PageChoice(remove.IsChecked == true ? PageMode.Remove : PageMode.Ranges, parsed);
            w.DialogResult = true;
        };

        var body = Ui.DialogBody(w, $"「{fileName}」 ({pageCount}쪽)", no, ok);
        body.Children.Add(each);
        body.Children.Add(ranges);
        body.Children.Add(remove);
        body.Children.Add(field);
        body.Children.Add(hint);
        body.Children.Add(error);

        w.ShowDialog();
        Log.Write("pages prompt: " + (choice?.Mode.ToString() ?? "cancelled"));
        return choice;
    }
}
