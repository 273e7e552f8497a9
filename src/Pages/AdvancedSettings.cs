/*
 * Builds the advanced settings section from cards: two toggles for how much logging is kept and
 * shown, a row of bug-report and log-folder buttons, and a multi-line box of extra environment
 * switches. Each toggle's callback writes straight back to a property of S. The text box instead
 * copies its whole text to S.ExtraEnvironment and calls Save only when it loses focus.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MNRLauncher.Core;

namespace MNRLauncher.Pages;

// Log options and bug reports: bundle logs and settings (no tokens) into a zip to send off.
public class AdvancedSettings : SettingsSection
{
    protected override void Build()
    {
        Heading("Logs and bug reports");
        Card("Show the log window while playing", "Otherwise the log goes to logs\\last_run.txt.",
            Toggle(S.KeepConsole, v => S.KeepConsole = v));
        Card("Detailed log", "The game's own messages and saves, for bug reports.",
            Toggle(S.DetailedLog, v => S.DetailedLog = v));
        Card("Bug report", "Zips the recent logs and settings (no passwords or tokens) for you to send.",
            Row(Btn("Make bug report", BugReport.MakeAndShow), Btn("Open logs folder",
                () => Process.Start("explorer.exe", Paths.LogsDir))));

        Heading("Switches");
        // The monospaced font and wrapping suit NAME=value lines, and AcceptsReturn lets Enter
        // start a new line inside the box.
        var extra = new System.Windows.Controls.TextBox
        {
            Text = S.ExtraEnvironment,
            AcceptsReturn = true,
            Height = 110,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Because saving happens on focus loss rather than per keystroke, the stored value is the
        // full edited text, replaced in one step.
        extra.LostFocus += (_, _) => { S.ExtraEnvironment = extra.Text; Save(); };
        Card("Extra environment switches", "For mnr.exe: NAME=value, one per line (see re\\recomp\\README.md). These override the settings above.", null, extra);
    }
}
