/*
 * Builds and shows a modal window offering to install for all users, install for the current user,
 * or run the file where it is. It first asks SelfInstall what is already installed and uses that
 * to describe the existing copy, pick the preselected choice and label the main button as install
 * or update. Choosing install runs SelfInstall.Perform off the UI thread, closes the window on
 * success and shows the returned error text on failure. Show reports whether the started process
 * should carry on running.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelbeZo.Core;

namespace WelbeZo;

/// <summary>
/// The choice shown on a start without arguments: install for all users, install for the
/// current user, or just run from where the file is.
/// </summary>
internal static class InstallWindow
{
    /// <returns><c>true</c> when the WelbeZo that was just started should keep running.</returns>
    public static bool Show()
    {
        var (mode, existing) = SelfInstall.Installed();
        // True only when an installed version exists and is greater than the running one.
        bool newer = existing is not null && existing > SelfInstall.RunningVersion;

        var w = new Window
        {
            Title = Strings.T("InstallTitle"),
            Width = 500,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri("pack://application:,,,/TrafficBar;component/Assets/ikona.ico")),
        };
        Theme.Attach(w);
        var muted = (System.Windows.Media.Brush)Application.Current.FindResource("TextFillColorSecondaryBrush");

        var root = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        root.Children.Add(new TextBlock
        {
            Text = "TrafficBar", FontSize = 24, FontWeight = FontWeights.SemiBold,
        });
        root.Children.Add(new TextBlock
        {
            Text = Strings.T("InstallIntro"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 14),
        });

        // Decides whether the main button reads as an update rather than a fresh install.
        bool upgrade = InstallInfo.IsUpgrade(existing, SelfInstall.RunningVersion);
        if (mode != InstallMode.None)
        {
            string where = Strings.T(mode == InstallMode.AllUsers ? "ModeAll" : "ModeMe");
            // When newer is true, existing cannot be null, so it is formatted directly; otherwise
            // a missing version shows as "?".
            string info = newer
                ? Strings.F("NewerInstalled", existing!.ToString(3))
                : Strings.F("InstalledInfo", existing?.ToString(3) ?? "?", where);
            root.Children.Add(new TextBlock
            {
                Text = info,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
        }

        // The current-user choice starts selected only when the existing install is per user; with
        // no install or an all-users install, all users is preselected.
        bool current = mode == InstallMode.CurrentUser;
        RadioButton all = Choice(root, Strings.T("InstallAll"), Strings.T("InstallAllHint"), isDefault: !current);
        RadioButton me = Choice(root, Strings.T("InstallMe"), Strings.T("InstallMeHint"), isDefault: current);
        RadioButton run = Choice(root, Strings.T("InstallRun"), Strings.T("InstallRunHint"), isDefault: false);

        // Hidden until an install starts, then reused for both the progress text and any failure
        // message.
        var status = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed,
        };
        root.Children.Add(status);

        var terms = new TextBlock
        {
            Foreground = muted, FontSize = 12, Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        terms.Inlines.Add(Strings.T("InstallTerms") + " ");
        var link = new System.Windows.Documents.Hyperlink(
            new System.Windows.Documents.Run(Strings.T("InstallTermsLink")))
        { NavigateUri = new System.Uri("https://trafficbar.example/podminky/") };
        // The link is opened through AppCore.OpenUrl rather than by the hyperlink itself.
        link.RequestNavigate += (_, e) =>
        {
            AppCore.OpenUrl(e.Uri.ToString());
        };
        terms.Inlines.Add(link);
        root.Children.Add(terms);

        var go = new Button
        {
            Content = Strings.T(upgrade ? "UpdateButton" : "InstallButton"),
            MinWidth = 120, IsDefault = true, Margin = new Thickness(0, 0, 8, 0),
            Style = (Style)Application.Current.FindResource("AccentButtonStyle"),
        };
        var cancel = new Button { Content = Strings.T("Cancel"), MinWidth = 90, IsCancel = true };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(go);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);
        w.Content = root;

        run.Checked += (_, _) => UpdateGo();
        all.Checked += (_, _) => UpdateGo();
        me.Checked += (_, _) => UpdateGo();
        // Relabels the main button whenever a choice is checked: run, update or install.
        void UpdateGo() => go.Content = Strings.T(run.IsChecked == true ? "RunButton"
            : upgrade ? "UpdateButton" : "InstallButton");

        bool keepRunning = false;
        bool installed = false;
        // Run just closes with keepRunning set; otherwise the unchecked all button means a
        // current-user install. The whole panel is disabled while SelfInstall.Perform runs on a
        // pool thread, which blocks a second click, and re-enabled afterwards so a failed attempt
        // can be retried. A null result means success.
        go.Click += async (_, _) =>
        {
            if (run.IsChecked == true)
            {
                keepRunning = true;
                w.Close();
                return;
            }
            InstallMode choice = all.IsChecked == true ? InstallMode.AllUsers : InstallMode.CurrentUser;
            status.Visibility = Visibility.Visible;
            status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextFillColorSecondaryBrush");
            status.Text = Strings.T("Installing");
            root.IsEnabled = false;
            string? failure = await Task.Run(() => SelfInstall.Perform(choice, allowElevation: true));
            root.IsEnabled = true;
            if (failure is null) { installed = true; w.Close(); return; }
            status.Foreground = System.Windows.Media.Brushes.Firebrick;
            status.Text = failure;
        };

        w.ShowDialog();
        // True only when the run choice closed the window; cancelling, closing it or a successful
        // install all return false.
        return keepRunning && !installed;
    }

    /// <summary>
    /// Adds a radio button to the given panel, in call order, with a bold title over a smaller
    /// muted hint; the shared group name makes the three choices exclusive.
    /// </summary>
    private static RadioButton Choice(Panel parent, string title, string hint, bool isDefault)
    {
        var label = new StackPanel();
        label.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        label.Children.Add(new TextBlock
        {
            Text = hint, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
        });
        var button = new RadioButton
        {
            Content = label, IsChecked = isDefault, Margin = new Thickness(0, 4, 0, 8),
            GroupName = "mode",
        };
        parent.Children.Add(button);
        return button;
    }
}
