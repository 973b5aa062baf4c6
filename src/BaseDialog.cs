/*
 * Gives borderless dialogs a shared frame. A fixed-size window, centred on its owner and kept out
 * of the taskbar, draws its own title row with a close button through WindowChrome. Subclasses put
 * their content in a second row through the Body setter. Escape or the close button closes the
 * window. ConfirmDialog answers through DialogResult from two buttons; InfoDialog has one button
 * that just closes; both share the DlgButton factory.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace SolvaLio.PhotoHelper
{
    public class BaseDialog : Window
    {
        private Grid _bodyHost;

        /// <summary>
        /// h &lt;= 0 switches to SizeToContent.Height; both subclasses pass 0, so a longer message
        /// makes a taller dialog while the width stays 440.
        /// </summary>
        protected BaseDialog(Window owner, string title, double w, double h)
        {
            Title = title;
            Width = w;
            if (h > 0) Height = h;
            else SizeToContent = SizeToContent.Height;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            Background = Palette.BrushWhite;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;

            // 去掉系统标题栏，改用下面的自绘标题条
            WindowChrome chrome = new WindowChrome();
            // Matches the 36 px title row below, so dragging anywhere on the drawn bar moves the
            // window.
            chrome.CaptionHeight = 36;  // 自绘标题条的高度
            chrome.ResizeBorderThickness = new Thickness(4);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.CornerRadius = new CornerRadius(0);
            // With the system caption buttons off, the drawn close button is the only one.
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            if (owner != null) Owner = owner;

            // Windows 11 下让弹窗使用圆角（DWMWA_WINDOW_CORNER_PREFERENCE = 33，DWMWCP_ROUND = 2）
            SourceInitialized += delegate
            {
                try
                {
                    IntPtr hwnd = new WindowInteropHelper(this).Handle;
                    int corner = 2;
                    Dwm.DwmSetWindowAttribute(hwnd, 33, ref corner, 4);
                }
                catch (Exception) { }
            };

            Grid root = new Grid();
            // Row 0 is fixed at the caption height; the star row takes the rest, or the content's
            // height under SizeToContent.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // 自绘标题条 + 关闭按钮
            DockPanel top = new DockPanel();
            // With LastChildFill off, the right-docked close button keeps its 40 px width instead
            // of stretching over the bar, and the title docks left by default.
            top.LastChildFill = false;
            top.Background = Palette.BrushBgMain;

            TextBlock t = new TextBlock();
            t.Text = title;
            t.FontSize = 14;
            t.FontFamily = Palette.FontMedium;
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(14, 0, 0, 0);
            t.Foreground = Palette.BrushFgStrong;
            top.Children.Add(t);

            Button btnClose = new Button();
            btnClose.Content = "✕";
            btnClose.Width = 40; btnClose.Height = 36;
            btnClose.FontFamily = Palette.FontMedium;
            btnClose.FontSize = 14;
            btnClose.BorderThickness = new Thickness(0);
            // Not focusable, so clicking it does not pull keyboard focus from the dialog content.
            btnClose.Focusable = false;
            btnClose.Cursor = Cursors.Hand;
            btnClose.Background = Brushes.Transparent;
            btnClose.Foreground = Palette.BrushFgStrong;

            // Replaces the default button chrome with a Border named bd around a TextBlock bound
            // to the button's Content and Foreground. On hover, the trigger reaches bd by name for
            // the background and sets the button's Foreground to white, which reaches the text
            // through the binding.
            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.Name = "bd";
            bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory tp = new FrameworkElementFactory(typeof(TextBlock));
            tp.SetBinding(TextBlock.TextProperty, new Binding("Content") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            tp.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            tp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(tp);
            tpl.VisualTree = bd;
            Trigger hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hot.Setters.Add(new Setter(Border.BackgroundProperty, Palette.BrushCloseHover, "bd"));
            hot.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            tpl.Triggers.Add(hot);
            btnClose.Template = tpl;

            btnClose.Click += delegate { Close(); };
            // Elements inside the caption area do not get mouse input by default; without this,
            // clicks would start a window drag instead of pressing the button.
            WindowChrome.SetIsHitTestVisibleInChrome(btnClose, true);
            DockPanel.SetDock(btnClose, Dock.Right);
            top.Children.Add(btnClose);

            Grid.SetRow(top, 0);
            root.Children.Add(top);

            _bodyHost = new Grid();
            Grid.SetRow(_bodyHost, 1);
            root.Children.Add(_bodyHost);

            Content = root;

            // The tunnelling event fires before children see the key, so Escape closes even when a
            // focused child would handle KeyDown.
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape) Close();
            };
        }

        /// <summary>
        /// Setting appends to the body grid rather than replacing, so assigning twice stacks both
        /// elements in the same cell.
        /// </summary>
        protected UIElement Body
        {
            get { return null; }
            set { _bodyHost.Children.Add(value); }
        }
    }

    /// <summary>确认弹窗：右下角“取消”和确认两个按钮</summary>
    public class ConfirmDialog : BaseDialog
    {
        public ConfirmDialog(Window owner, string title, string message, string okText)
            : base(owner, title, 440, 0)
        {
            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Margin = new Thickness(18, 18, 18, 16);

            TextBlock msg = new TextBlock();
            msg.TextWrapping = TextWrapping.Wrap;
            msg.LineHeight = 21;
            msg.Text = message;
            msg.FontFamily = Palette.FontMedium;
            msg.FontSize = 13;
            msg.Foreground = Palette.BrushFgBody;

            Grid.SetRow(msg, 0);
            g.Children.Add(msg);

            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.HorizontalAlignment = HorizontalAlignment.Right;
            btns.Margin = new Thickness(0, 18, 0, 0);
            Grid.SetRow(btns, 1);

            Button cancel = DlgButton("取消", Palette.BTN_CANCEL_BG, Palette.BrushFgStrong);
            // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog
            // return this value; Escape and the ✕ close it without setting one.
            cancel.Click += delegate { DialogResult = false; };

            Button ok = DlgButton(okText, Palette.ORANGE, Palette.BrushWhite);
            ok.Click += delegate { DialogResult = true; };

            btns.Children.Add(cancel);
            btns.Children.Add(ok);
            g.Children.Add(btns);
            Body = g;
        }

        /// <summary>
        /// bg is a color string read by ColorConverter, such as "#RRGGBB"; an unreadable string
        /// throws here. The 8 px left margin spaces the buttons inside the right-aligned row.
        /// </summary>
        internal static Button DlgButton(string text, string bg, Brush fg)
        {
            Button b = new Button();
            b.Content = text;
            b.Width = 92; b.Height = 32;
            b.Margin = new Thickness(8, 0, 0, 0);
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 14;
            b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
            b.Foreground = fg;
            b.BorderThickness = new Thickness(0);
            b.Cursor = Cursors.Hand;
            return b;
        }
    }

    public class InfoDialog : BaseDialog
    {
        public InfoDialog(Window owner, string title, string message)
            : base(owner, title, 440, 0)
        {
            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Margin = new Thickness(18, 18, 18, 16);

            TextBlock msg = new TextBlock();
            msg.TextWrapping = TextWrapping.Wrap;
            msg.LineHeight = 21;
            msg.Text = message;
            msg.FontFamily = Palette.FontMedium;
            msg.FontSize = 13;
            msg.Foreground = Palette.BrushFgBody;
            Grid.SetRow(msg, 0);
            g.Children.Add(msg);

            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.HorizontalAlignment = HorizontalAlignment.Right;
            btns.Margin = new Thickness(0, 18, 0, 0);
            Grid.SetRow(btns, 1);

            Button ok = ConfirmDialog.DlgButton("知道了", Palette.ORANGE, Palette.BrushWhite);
            // Closes without setting DialogResult, since the dialog only acknowledges the message.
            ok.Click += delegate { Close(); };
            btns.Children.Add(ok);

            g.Children.Add(btns);
            Body = g;
        }
    }
}
