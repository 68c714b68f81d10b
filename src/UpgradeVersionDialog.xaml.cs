/*
 * Dialog telling the user about a newer plugin version; OK opens the given download page and
 * closes, and resizing keeps a spacer label filling the space left over by the buttons and text.
 */
using System.Windows;

namespace ZenteVel.RevitPlugin;

public partial class UpgradeVersionDialog : Window
{
    string m_strDownloadPageUrl = "";

    public UpgradeVersionDialog(string newVersion, string strDownloadPageUrl)
    {
        InitializeComponent();
        SizeChanged += UpgradeVersionDialog_SizeChanged;
        versionText.Text = "Get New ZenteVel Revit Plugin " + newVersion;
        m_strDownloadPageUrl = strDownloadPageUrl;
    }

    private void UpgradeVersionDialog_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, width 500 with buttons of 80 and 80 and text of 200 gives 500 - 60 - 360 =
        // 80 for the spacer; a negative result is clamped to 0.
        double padding = ActualWidth - 60;
        padding -= (okButton.ActualWidth + cancelButton.ActualWidth + versionText.ActualWidth);
        if (padding < 0)
            padding = 0;
        separatorLabel.Width = padding;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(m_strDownloadPageUrl) { UseShellExecute = true });
        DialogResult = true;
        Close();
    }
}
