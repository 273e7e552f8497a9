/*
 * Builds the sound and voice chat page. Volume, microphone, push-to-talk and boost are read from
 * and written to Core.PcSettings under "audio" and "voice", each change written as it happens.
 * Only the mute switch goes through S and Toggle's save. The codec card shows the state from
 * PcSettings.VoiceCodec and, when it is "missing", adds a button that copies a chosen update file
 * into the root folder and rebuilds the page.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace MNRLauncher.Pages;

public class AudioSettings : SettingsSection
{
    protected override void Build()
    {
        Heading("Sound");

        Card("Mute the game", null, Toggle(S.Mute, v => S.Mute = v));

        // Snapping with a tick of 5 keeps the volume at multiples of 5 from 0 to 100, and a
        // missing setting reads as 100.
        var vol = new Slider
        {
            Minimum = 0, Maximum = 100, Width = 220,
            Value = Core.PcSettings.GetInt("audio", "volume", 100),
            IsSnapToTickEnabled = true, TickFrequency = 5,
        };
        var volText = new TextBlock { Width = 44, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Text = $"{vol.Value:0}%" };
        void ShowVolume() => volText.Text = $"{vol.Value:0}%";
        // Every move of the slider writes the new value at once as a whole number, without going
        // through Save.
        vol.ValueChanged += (_, _) =>
        {
            ShowVolume();
            Core.PcSettings.Set("audio", "volume", ((int)vol.Value).ToString());
        };
        Card("Game volume", "Also - and = in the game.", Row(vol, volText));

        Heading("Voice chat");

        var (codecState, codecWhat) = Core.PcSettings.VoiceCodec();
        // Any state other than "ready" or "found" reads as needing the file, but only "missing"
        // uses the Warn colour.
        var status = new TextBlock
        {
            Text = codecState == "ready" ? "Ready" : codecState == "found" ? "Ready next start" : "Needs the update file",
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource(codecState == "missing" ? "Warn" : "Good"),
        };
        var pick = Btn("Pick PS3UPDAT.PUP…", PickUpdateFile);
        var codecRow = Row(status);
        if (codecState == "missing")
        {
            pick.Margin = new Thickness(12, 0, 0, 0);
            codecRow.Children.Add(pick);
        }
        Card("Voice codec", codecWhat, codecRow);

        var mics = Core.PcSettings.Microphones();
        var cur = Core.PcSettings.Get("voice", "mic", "");
        // The empty value stands for the Windows default. The stored mic is matched by substring,
        // so a stored "USB" selects the first listed device whose name contains it. No match, or
        // an empty stored value, selects the default.
        var micItems = new List<(string Label, string Value)> { ("Windows default", "") };
        micItems.AddRange(mics.Select(m => (m, m)));
        Card("Microphone", "F8 in the game also switches to the next one.",
            Choice(micItems, mics.FirstOrDefault(m => cur.Length > 0 && m.Contains(cur)) ?? "", v => Core.PcSettings.Set("voice", "mic", v), width: 280));

        Card("Push to talk", "Off: the microphone sends whenever you speak.",
            Toggle(Core.PcSettings.GetInt("voice", "push_to_talk", 1) != 0,
                v => Core.PcSettings.Set("voice", "push_to_talk", v ? "1" : "0")));

        // The stored key is upper-cased to match the list. A value outside A–Z, 0–9 and F1–F12
        // shows the first entry, A, without changing the setting.
        var keyNow = Core.PcSettings.Get("voice", "ptt_key", "T");
        Card("Push-to-talk key", "A letter, digit or F-key.",
            Choice(
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Select(ch => (ch.ToString(), ch.ToString()))
                    .Concat(Enumerable.Range(1, 12).Select(i => ($"F{i}", $"F{i}"))),
                keyNow.ToUpperInvariant(),
                v => Core.PcSettings.Set("voice", "ptt_key", v),
                width: 90));

        var boost = new Slider
        {
            Minimum = 50, Maximum = 400, Width = 220,
            Value = Core.PcSettings.GetInt("voice", "mic_boost", 150),
            IsSnapToTickEnabled = true, TickFrequency = 10,
        };
        // The boost is stored in hundredths: 150 shows as 1.5x. Snapping by 10 between 50 and 400
        // gives 0.5x to 4.0x in steps of 0.1.
        var boostText = new TextBlock { Width = 44, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Text = $"{boost.Value / 100.0:0.0}x" };
        void ShowBoost() => boostText.Text = $"{boost.Value / 100.0:0.0}x";
        boost.ValueChanged += (_, _) =>
        {
            ShowBoost();
            Core.PcSettings.Set("voice", "mic_boost", ((int)boost.Value).ToString());
        };
        Card("Microphone boost", "How loud others hear you. 1.5x suits most microphones.", Row(boost, boostText));
    }

    private void PickUpdateFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "The PS3 system update (PS3UPDAT.PUP)",
            Filter = "PS3 update|PS3UPDAT.PUP|All files|*.*",
        };
        // Cancelling returns without a rebuild. After a copy attempt, failed or not, Refresh reads
        // the codec state again.
        if (dialog.ShowDialog() != true) return;
        // The true argument overwrites any PS3UPDAT.PUP already in the root folder.
        try { File.Copy(dialog.FileName, Path.Combine(Core.Paths.Root, "PS3UPDAT.PUP"), true); }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "Couldn't copy the update file"); }
        Refresh();
    }
}
