/*
 * Fills the About dialog's texts from the localized strings and app-wide values, then wires its
 * two buttons.
 */
using WelbeZo.Core;

namespace WelbeZo;

public partial class AboutWindow
{
    internal AboutWindow(AppCore core)
    {
        InitializeComponent();
        Theme.Attach(this);

        Title             = Strings.T("About");
        VersionText.Text  = Strings.F("Version", AppCore.VersionText) + " · " + Theme.RuntimeName;
        AboutText.Text    = Strings.T("AboutText");
        DataText.Text     = AppCore.DataDir;
        WebButton.Content = Strings.T("Web");
        CloseButton.Content = Strings.T("Close");

        // Opens the page from the last update check when a newer version was found, otherwise the
        // fixed homepage.
        WebButton.Click  += (_, _) => AppCore.OpenUrl(core.Update?.Url ?? "https://trafficbar.quamedex.cz/");
        CloseButton.Click += (_, _) => Close();
    }
}
