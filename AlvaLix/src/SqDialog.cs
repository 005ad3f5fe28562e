/*
 * Builds and shows a modal WPF message dialog entirely in code, with no XAML. The private
 * constructor lays out a bottom button strip, an optional vector icon and a text or custom content
 * element. The static helpers then run it with ShowDialog and read back which button ended it.
 * Each Button carries its SqDialogButton definition in Tag, and a click copies that into
 * _clickedButton. If the window closes without a click, OnClosing substitutes the first
 * cancel-flagged definition, and each helper applies its own fallback when even that is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AlvaLix
{
    public class SqDialog : Window
    {
        /// <summary>
        /// Definition of the button that ended the dialog. It stays null until a click or until
        /// OnClosing picks a cancel button. Result and the Show helpers read it after ShowDialog
        /// returns.
        /// </summary>
        private SqDialogButton _clickedButton;
        /// <summary>
        /// Kept so OnClosing can search for a cancel definition. The constructor reads Length
        /// without a null check, so callers must pass an array: Create and ShowCustom replace null
        /// or empty input with a lone OK button.
        /// </summary>
        private SqDialogButton[] _buttons;

        private SqDialog(string title, object content, SqDialogIcon icon, Window owner, SqDialogButton[] buttons)
        {
            _buttons = buttons;

            // A null title becomes an empty string.
            Title = title ?? "";
            Width = 420;
            // Width is fixed at 420 and only the height follows the content, so long messages wrap
            // rather than widen the window.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFF3F3F3");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // An explicit owner wins. Otherwise the application's main window is used, but only if
            // it is loaded and is not this dialog, because WPF rejects a window as its own owner
            // and rejects an owner that has not been shown.
            if (owner != null)
            {
                Owner = owner;
            }
            else if (Application.Current != null && Application.Current.MainWindow != null
                && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
            {
                Owner = Application.Current.MainWindow;
            }

            // LastChildFill makes the last child added take the remaining space. The button area
            // is therefore added first and docked bottom, and the content area, added after it,
            // fills the rest.
            DockPanel root = new DockPanel();
            root.LastChildFill = true;

            Border buttonSeparator = new Border();
            buttonSeparator.Height = 1;
            buttonSeparator.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#E0E0E0");
            buttonSeparator.HorizontalAlignment = HorizontalAlignment.Stretch;

            StackPanel buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            buttonPanel.Margin = new Thickness(24, 8, 24, 8);

            // Only the first primary and the first default definitions are remembered; later
            // duplicates still get styled but are not candidates for initial focus.
            Button primaryButton = null;
            Button defaultButton = null;

            for (int i = 0; i < buttons.Length; i++)
            {
                SqDialogButton def = buttons[i];
                Button btn = new Button();
                btn.Content = def.Label;
                btn.Height = 32;
                btn.MinWidth = 80;
                btn.Cursor = System.Windows.Input.Cursors.Hand;
                // Tag carries the definition back to OnButtonClick, which is how a click is mapped
                // to its SqDialogButton.
                btn.Tag = def;
                btn.Click += OnButtonClick;

                if (def.IsPrimary)
                {
                    btn.Style = CreatePrimaryButtonStyle();
                    if (primaryButton == null) primaryButton = btn;
                }
                else
                {
                    btn.Style = CreateSecondaryButtonStyle();
                }

                // IsCancel lets the Escape key activate this button.
                if (def.IsCancel) btn.IsCancel = true;
                // The definition's IsDefault is not copied to Button.IsDefault; it only decides
                // which button receives focus once the window loads.
                if (def.IsDefault && defaultButton == null) defaultButton = btn;

                // Adds an 8-unit gap before every button except the first, so the right-aligned
                // row has no stray leading margin.
                if (i > 0)
                    btn.Margin = new Thickness(8, 0, 0, 0);

                buttonPanel.Children.Add(btn);
            }

            // Stacks a 1-unit grey separator line above the right-aligned row of buttons, on a
            // slightly lighter background.
            StackPanel buttonArea = new StackPanel();
            buttonArea.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FAFAFA");
            buttonArea.Children.Add(buttonSeparator);
            buttonArea.Children.Add(buttonPanel);
            DockPanel.SetDock(buttonArea, Dock.Bottom);
            root.Children.Add(buttonArea);

            DockPanel contentArea = new DockPanel();
            contentArea.Margin = new Thickness(24);

            // With SqDialogIcon.None no icon column is created, so the content spans the full
            // inner width.
            if (icon != SqDialogIcon.None)
            {
                Viewbox iconView = CreateIcon(icon);
                iconView.Margin = new Thickness(0, 0, 16, 0);
                iconView.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(iconView, Dock.Left);
                contentArea.Children.Add(iconView);
            }

            UIElement contentElement;
            // A string becomes a wrapping TextBlock, and a UIElement is placed as-is. Anything
            // else is shown through ToString, and null shows as empty text.
            if (content is string msg)
            {
                contentElement = new TextBlock
                {
                    Text = msg,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#333333"),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            else if (content is UIElement elem)
            {
                contentElement = elem;
            }
            else
            {
                contentElement = new TextBlock
                {
                    Text = content != null ? content.ToString() : "",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#333333"),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            contentArea.Children.Add(contentElement);
            root.Children.Add(contentArea);

            Content = root;

            // A default button is preferred over a primary one for initial focus. For example,
            // ShowYesNo with defaultNo true focuses No even though neither button is primary. If
            // neither exists, nothing is focused here.
            Button focusTarget = defaultButton ?? primaryButton;
            if (focusTarget != null)
            {
                // Focus is deferred to Loaded so the button is part of a loaded window when Focus
                // is called.
                Loaded += (s, e) => focusTarget.Focus();
            }
        }

        /// <summary>
        /// Records which definition was clicked. Setting DialogResult on a window opened by
        /// ShowDialog closes it, so every button ends the dialog regardless of its result value.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            _clickedButton = (SqDialogButton)btn.Tag;
            DialogResult = true;
        }

        /// <summary>
        /// Runs for any close, including the title-bar close box. A click already recorded is kept.
        /// Otherwise the first IsCancel definition is taken, so, for example, closing a Yes/No
        /// dialog from the title bar reports No. With no cancel button, _clickedButton stays null.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_clickedButton == null)
            {
                for (int i = 0; i < _buttons.Length; i++)
                {
                    if (_buttons[i].IsCancel)
                    {
                        _clickedButton = _buttons[i];
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns None when the dialog closed with no click and no cancel-flagged button, or
        /// before it has been shown.
        /// </summary>
        public SqDialogResult Result
        {
            get { return _clickedButton?.Result ?? SqDialogResult.None; }
        }

        /// <summary>
        /// Builds a dialog without showing it. The caller runs it and reads Result afterwards. No
        /// owner is passed, so the main-window fallback in the constructor applies.
        /// </summary>
        public static SqDialog Create(string title, object content, SqDialogIcon icon, params SqDialogButton[] buttons)
        {
            if (buttons == null || buttons.Length == 0)
                buttons = new[] { new SqDialogButton("OK", SqDialogResult.OK, isDefault: true) };
            return new SqDialog(title, content, icon, null, buttons);
        }

        /// <summary>
        /// The single OK button is not cancel-flagged, so a title-bar close leaves _clickedButton
        /// null, and the fallback then reports OK anyway.
        /// </summary>
        public static SqDialogResult Show(string message, string title = "", SqDialogIcon icon = SqDialogIcon.None,
            Window owner = null)
        {
            var okBtn = new SqDialogButton("OK", SqDialogResult.OK, isDefault: true);
            var dlg = new SqDialog(title, message, icon, owner, new[] { okBtn });
            dlg.ShowDialog();
            return dlg._clickedButton?.Result ?? SqDialogResult.OK;
        }

        /// <summary>
        /// The No button is the cancel button, so Escape or a title-bar close reports No. Listing
        /// No before Yes places Yes on the far right of the row. defaultNo moves initial focus from
        /// Yes to No.
        /// </summary>
        public static SqDialogResult ShowYesNo(string message, string title = "",
            SqDialogIcon icon = SqDialogIcon.Question, Window owner = null, bool defaultNo = false)
        {
            var noBtn = new SqDialogButton("No", SqDialogResult.No, isDefault: defaultNo, isCancel: true);
            var yesBtn = new SqDialogButton("Yes", SqDialogResult.Yes, isDefault: !defaultNo);
            var dlg = new SqDialog(title, message, icon, owner, new[] { noBtn, yesBtn });
            dlg.ShowDialog();
            return dlg._clickedButton?.Result ?? SqDialogResult.No;
        }

        /// <summary>
        /// Cancel is cancel-flagged and listed first, so OK sits rightmost with initial focus, and
        /// closing the window reports Cancel.
        /// </summary>
        public static SqDialogResult ShowOKCancel(string message, string title = "",
            SqDialogIcon icon = SqDialogIcon.None, Window owner = null)
        {
            var cancelBtn = new SqDialogButton("Cancel", SqDialogResult.Cancel, isCancel: true);
            var okBtn = new SqDialogButton("OK", SqDialogResult.OK, isDefault: true);
            var dlg = new SqDialog(title, message, icon, owner, new[] { cancelBtn, okBtn });
            dlg.ShowDialog();
            return dlg._clickedButton?.Result ?? SqDialogResult.Cancel;
        }

        /// <summary>
        /// Same as the owner overload with a null owner, which leaves owner selection to the
        /// constructor's main-window fallback.
        /// </summary>
        public static SqDialogButton ShowCustom(string title, object content, SqDialogIcon icon,
            params SqDialogButton[] buttons)
        {
            return ShowCustom(title, content, icon, null, buttons);
        }

        /// <summary>
        /// Returns the clicked definition itself rather than its result value, so callers can tell
        /// apart custom buttons that share a result. It returns null when the window closed without
        /// a click and no button is cancel-flagged.
        /// </summary>
        public static SqDialogButton ShowCustom(string title, object content, SqDialogIcon icon,
            Window owner, params SqDialogButton[] buttons)
        {
            if (buttons == null || buttons.Length == 0)
                buttons = new[] { new SqDialogButton("OK", SqDialogResult.OK, isDefault: true) };
            var dlg = new SqDialog(title, content, icon, owner, buttons);
            dlg.ShowDialog();
            return dlg._clickedButton;
        }

        /// <summary>
        /// Draws each glyph on a 24×24 canvas, and the Viewbox scales it to 28×28. An icon value
        /// not handled by the switch yields an empty canvas of the same size.
        /// </summary>
        private static Viewbox CreateIcon(SqDialogIcon icon)
        {
            Viewbox vb = new Viewbox();
            vb.Width = 28;
            vb.Height = 28;

            Canvas canvas = new Canvas();
            canvas.Width = 24;
            canvas.Height = 24;

            switch (icon)
            {
                case SqDialogIcon.Information:
                    canvas.Children.Add(CreateCircle("#1976D2"));
                    canvas.Children.Add(CreateSymbolText("i", "#FFFFFF"));
                    break;
                case SqDialogIcon.Warning:
                    canvas.Children.Add(CreateTriangle("#ED6C02"));
                    canvas.Children.Add(CreateSymbolText("!", "#FFFFFF"));
                    break;
                case SqDialogIcon.Question:
                    canvas.Children.Add(CreateCircle("#1976D2"));
                    canvas.Children.Add(CreateSymbolText("?", "#FFFFFF"));
                    break;
                case SqDialogIcon.Error:
                    canvas.Children.Add(CreateCircle("#D32F2F"));
                    canvas.Children.Add(CreateErrorX());
                    break;
            }

            vb.Child = canvas;
            return vb;
        }

        private static Ellipse CreateCircle(string color)
        {
            Ellipse circle = new Ellipse();
            circle.Width = 24;
            circle.Height = 24;
            circle.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
            return circle;
        }

        private static Polygon CreateTriangle(string color)
        {
            Polygon tri = new Polygon();
            // The triangle's apex sits at the top centre (12,1) and its base spans 1 to 23 near
            // the bottom, staying inside the 24-unit canvas.
            tri.Points = new PointCollection { new System.Windows.Point(12, 1), new System.Windows.Point(23, 22), new System.Windows.Point(1, 22) };
            tri.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
            return tri;
        }

        /// <summary>
        /// A Canvas ignores alignment, so horizontal centring comes from the 24-unit width with
        /// centred TextAlignment. The vertical offset is set explicitly: "!" drops to 4 so it sits
        /// in the wider lower part of the warning triangle, and other symbols use 2 inside the
        /// circle.
        /// </summary>
        private static TextBlock CreateSymbolText(string symbol, string color)
        {
            TextBlock tb = new TextBlock();
            tb.Text = symbol;
            tb.FontSize = 15;
            tb.FontWeight = FontWeights.Bold;
            tb.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.TextAlignment = System.Windows.TextAlignment.Center;
            tb.Width = 24;
            if (symbol == "!")
                System.Windows.Controls.Canvas.SetTop(tb, 4);
            else
                System.Windows.Controls.Canvas.SetTop(tb, 2);
            return tb;
        }

        /// <summary>
        /// Draws two 2.5-thick strokes from (8,8) to (16,16) and from (16,8) to (8,16), crossing at
        /// the canvas centre (12,12). Round caps soften their ends.
        /// </summary>
        private static UIElement CreateErrorX()
        {
            Canvas xCanvas = new Canvas { Width = 24, Height = 24 };
            Line line1 = new Line { X1 = 8, Y1 = 8, X2 = 16, Y2 = 16, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            Line line2 = new Line { X1 = 16, Y1 = 8, X2 = 8, Y2 = 16, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            xCanvas.Children.Add(line1);
            xCanvas.Children.Add(line2);
            return xCanvas;
        }

        /// <summary>
        /// Replaces the stock button chrome with a blue rounded Border holding a white TextBlock.
        /// The Border is named so the triggers can target it by name. Text is bound to the button's
        /// Content through TemplatedParent, which is how each definition's Label appears. The
        /// pressed trigger is added after the hover trigger, so while pressed, which implies
        /// hovering, the darker press colour wins.
        /// </summary>
        private static Style CreatePrimaryButtonStyle()
        {
            Style style = new Style(typeof(Button));
            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "ButtonBorder");
            border.SetValue(Border.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#1976D2"));
            border.SetValue(Border.BorderBrushProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#1565C0"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock), "ButtonText");
            text.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            text.SetValue(TextBlock.FontSizeProperty, 12.0);
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            border.AppendChild(text);

            template.VisualTree = border;

            Trigger mouseOverTrigger = new Trigger();
            mouseOverTrigger.Property = UIElement.IsMouseOverProperty;
            mouseOverTrigger.Value = true;
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#1E88E5"), "ButtonBorder"));
            template.Triggers.Add(mouseOverTrigger);

            Trigger pressedTrigger = new Trigger();
            pressedTrigger.Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty;
            pressedTrigger.Value = true;
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#1565C0"), "ButtonBorder"));
            template.Triggers.Add(pressedTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Same template shape as the primary style, but with a transparent fill and grey text.
        /// Hover changes both the fill and the border colour, and the later pressed trigger
        /// overrides only the fill.
        /// </summary>
        private static Style CreateSecondaryButtonStyle()
        {
            Style style = new Style(typeof(Button));
            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border), "ButtonBorder");
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.BorderBrushProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#BDBDBD"));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));

            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock), "ButtonText");
            text.SetValue(TextBlock.ForegroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#555555"));
            text.SetValue(TextBlock.FontSizeProperty, 12.0);
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            border.AppendChild(text);

            template.VisualTree = border;

            Trigger mouseOverTrigger = new Trigger();
            mouseOverTrigger.Property = UIElement.IsMouseOverProperty;
            mouseOverTrigger.Value = true;
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#F5F5F5"), "ButtonBorder"));
            mouseOverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#9E9E9E"), "ButtonBorder"));
            template.Triggers.Add(mouseOverTrigger);

            Trigger pressedTrigger = new Trigger();
            pressedTrigger.Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty;
            pressedTrigger.Value = true;
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, (SolidColorBrush)new BrushConverter().ConvertFrom("#EEEEEE"), "ButtonBorder"));
            template.Triggers.Add(pressedTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }
    }
}
