using System.Windows;
using System.Windows.Controls;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// Otázka Ano/Ne ve stylu ostatních oken (MessageBox by ignoroval téma). Bez vlastníka se
/// ukáže uprostřed obrazovky, jako při odinstalaci.
/// </summary>
internal static class ConfirmDialog
{
    /// <returns><c>true</c> pro Ano.</returns>
    public static bool Ask(Window? owner, string text)
    {
        var w = new Window
        {
            Title = "TrafficBar",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        Theme.Attach(w);

        var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var yes = new Button
        {
            Content = Strings.T("Yes"), MinWidth = 90, IsDefault = true, Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource("AccentButtonStyle"),
        };
        // IsCancel lets Esc or a click on No close the dialog with DialogResult false. IsDefault
        // on Yes makes Enter click Yes.
        var no = new Button { Content = Strings.T("No"), MinWidth = 90, IsCancel = true };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        root.Children.Add(buttons);
        w.Content = root;

        // Setting DialogResult on a modal window closes it.
        yes.Click += (_, _) => w.DialogResult = true;
        // Closing from the title bar leaves DialogResult null, which counts as No.
        return w.ShowDialog() == true;
    }
}
