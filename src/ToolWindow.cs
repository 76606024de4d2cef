/*
 * Serves as the base for small borderless tool windows that stay on top and open at the bottom
 * right. The constructor builds a title row holding the title text and a close button, which also
 * drags the window. Subclasses put their content into Body, which fills the rest. Esc closes the
 * window. Btn and Field give subclasses buttons and text boxes in the shared style, and ShowOnce
 * shows and focuses the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValroNor {
    abstract class ToolWindow : Window {
        /// <summary>
        /// WPF reads the comma-separated names as a fallback list, so Segoe MDL2 Assets is used
        /// where Segoe Fluent Icons is missing.
        /// </summary>
        protected static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
        protected static readonly Brush Box = Ui.Frozen(Color.FromRgb(0x25, 0x27, 0x2E));
        protected static readonly Brush Hot = Ui.Frozen(Color.FromRgb(0x2F, 0x7B, 0xF6));
        protected static readonly Brush Warn = Ui.Frozen(Color.FromRgb(0xFF, 0x8A, 0x80));

        protected readonly ContentControl Body = new ContentControl();
        protected ToolWindow(string title, double width, double height) {
            Title = "퀵클릭 — " + title;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = true;
            Width = width;
            Height = height;
            Background = Ui.Panel;
            BorderBrush = Ui.Track;
            BorderThickness = new Thickness(1);
            Ui.PlaceBottomRight(this);

            var bar = new DockPanel { Margin = new Thickness(18, 12, 8, 4) };
            var x = Ui.CloseX(Close, 12, "닫기 (Esc)");
            DockPanel.SetDock(x, Dock.Right);
            bar.Children.Add(x);
            bar.Children.Add(new TextBlock {
                Text = title, FontFamily = Ui.Font, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Text, VerticalAlignment = VerticalAlignment.Center
            });
            // DragMove throws unless the left button is down. The state check and the empty catch
            // together keep a stray event from crashing the window.
            bar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };

            var root = new DockPanel();
            // The bar is docked to the top, and Body, as the last child, fills the remaining
            // space.
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            Body.Margin = new Thickness(18, 4, 18, 16);
            root.Children.Add(Body);
            Content = root;
            // PreviewKeyDown is a tunnelling event, so Esc closes the window even when a focused
            // TextBox would handle the key.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        protected static Button Btn(string text, bool primary, Action click) {
            var b = Ui.Button(text, primary);
            // The right and bottom margins space buttons that sit side by side or wrap onto new
            // rows.
            b.Margin = new Thickness(0, 0, 6, 6);
            b.Padding = new Thickness(14, 7, 14, 7);
            b.Click += (_, _) => click();
            return b;
        }

        /// <summary>
        /// Field gives every text box the same dark look and spacing. The caret uses the text
        /// colour so it stays visible on the dark box.
        /// </summary>
        protected static TextBox Field(string text = "") {
            var f = new TextBox { Text = text };
            f.FontFamily = Ui.Font;
            f.FontSize = 16;
            f.Padding = new Thickness(8, 6, 8, 6);
            f.Background = Box;
            f.Foreground = Ui.Text;
            f.CaretBrush = Ui.Text;
            f.BorderBrush = Ui.Track;
            f.Margin = new Thickness(0, 4, 0, 10);
            return f;
        }

        /// <summary>
        /// Activate follows Show so the new window also takes focus.
        /// </summary>
        protected void ShowOnce() { Show(); Activate(); }
    }
}
