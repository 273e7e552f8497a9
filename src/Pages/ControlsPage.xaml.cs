/*
 * Runs the controls page, where the user binds game controls to joystick, wheel or pedal inputs
 * and to keyboard keys, and sets wheel and force-feedback options. Refresh loads the device list,
 * the saved bindings and the wheel options. A 33 ms timer draws the selected device's live axes,
 * buttons and hat, and also drives capture. Bind_Click snapshots every device as a baseline and
 * starts listening; each tick, Listen compares fresh reads against that baseline until a button,
 * hat or axis sweep is found, or a key event arrives for keyboard rows. Every change is saved
 * through ControlMap and the rows are rebuilt.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MNRLauncher.Core;
using static MNRLauncher.Core.Joystick;
namespace MNRLauncher.Pages;

public partial class ControlsPage : UserControl, IRefresh
{
    /// <summary>
    /// Replaced wholesale by Refresh and Bind_Click; Describe uses it to name the device of each
    /// binding.
    /// </summary>
    private List<Device> devices = new();
    /// <summary>
    /// All bindings, device and keyboard alike, kept in one list and saved in full after every
    /// edit.
    /// </summary>
    private List<Binding> binds = new();
    /// <summary>
    /// About 30 ticks a second, used both for the live view and for polling during capture.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly ProgressBar[] axisBars = new ProgressBar[6];
    private readonly TextBlock buttonsText = new() { Style = null!, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Device state per device id taken when a device bind starts; Listen only reads devices that
    /// have an entry here.
    /// </summary>
    private readonly Dictionary<uint, JOYINFOEX> baseline = new();
    private Row? listening;          // which control is waiting for input
    /// <summary>
    /// listenStart drives the 12-second listen timeout and moveStart the 6-second axis capture
    /// limit.
    /// </summary>
    private DateTime listenStart, moveStart;
    /// <summary>
    /// Axis sweep in progress: device, axis, the value at rest and the furthest value seen so far;
    /// null when no axis has jumped yet.
    /// </summary>
    private (uint dev, int axis, uint min, uint max)? moving;

    public ControlsPage()
    {
        InitializeComponent();
        for (int i = 0; i < 6; i++)
        {
            DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };
            TextBlock label = new() { Text = "Axis " + AxisNames[i], Width = 52, Foreground = (System.Windows.Media.Brush)FindResource("SubText") };
            DockPanel.SetDock(label, Dock.Left);
            axisBars[i] = new ProgressBar { Maximum = 65535, Height = 10, Background = (System.Windows.Media.Brush)FindResource("Panel"), Foreground = (System.Windows.Media.Brush)FindResource("Accent"), BorderThickness = new Thickness(0) };
            row.Children.Add(label);
            row.Children.Add(axisBars[i]);
            Live.Children.Add(row);
        }
        buttonsText.Foreground = (System.Windows.Media.Brush)FindResource("SubText");
        Live.Children.Add(buttonsText);

        timer.Tick += Tick;
        Loaded += (_, _) => timer.Start();
        // Leaving the page stops polling and drops any capture in progress without showing a
        // message.
        Unloaded += (_, _) => { timer.Stop(); StopListening(null); };
        PreviewKeyDown += (_, e) =>
        {
            // While listening, every key is swallowed, even for device rows, so stray keys do
            // nothing else on the page.
            if (listening is null) return;
            e.Handled = true;
            if (e.Key == Key.Escape) { StopListening("Cancelled."); return; }
            if (listening.IsKey && !e.IsRepeat) BindKey(e);
        };
    }

    public void Refresh()
    {
        devices = Joystick.List();
        Devices.ItemsSource = devices;
        // Picks the first device only when nothing is selected, so a rescan keeps the user's
        // choice.
        if (devices.Count > 0 && Devices.SelectedIndex < 0) Devices.SelectedIndex = 0;
        binds = ControlMap.Load();
        ShowRows();
        ControlMap.WheelOptions o = ControlMap.LoadOptions();
        WheelDeg.Text = o.WheelDegrees.ToString("0");
        SteerLock.Text = o.SteerLock.ToString("0");
        Ffb.IsChecked = o.ForceFeedback;
        Boost.Value = o.SteerBoost;
        Spring.Value = o.Spring;
        Damper.Value = o.Damper;
        WheelSaved.Text = "";
    }

    /// <summary>A device binding of the control <paramref name="id"/>, including its split halves,
    /// stored as the id followed by "-" or "+".</summary>
    private static bool DeviceBindingOf(Binding b, string id) =>
        !b.IsKey && (b.Control == id || b.Control.StartsWith(id + "-") || b.Control.StartsWith(id + "+"));

    /// <summary>One line per game control.</summary>
    private void ShowRows()
    {
        Rows.ItemsSource = ControlMap.Controls.Select(d =>
        {
            // Both split halves of a control show on its one row.
            List<Binding> mine = binds.Where(b => DeviceBindingOf(b, d.Id)).ToList();
            return new Row
            {
                Def = d,
                Text = mine.Count == 0 ? "not bound" : string.Join("   +   ", mine.Select(x => x.Describe(devices))),
            };
        }).ToList();

        // Keyboard rows get a ControlDef built here with the Axis flag false and are marked IsKey,
        // which Bind_Click and Clear_Click use to pick the keyboard path.
        KeyRows.ItemsSource = ControlMap.KeyControls.Select(c =>
        {
            List<Binding> mine = binds.Where(b => b.IsKey && b.Control == c.Id).ToList();
            return new Row
            {
                Def = new ControlDef(c.Id, c.Name, false, "Keyboard"),
                IsKey = true,
                Text = mine.Count == 0 ? "not bound" : string.Join(" / ", mine.Select(x => x.Describe(devices))),
            };
        }).ToList();
    }

    /// <summary>
    /// Called only from the key handler while a keyboard row is listening and the key is not a
    /// repeat.
    /// </summary>
    private void BindKey(KeyEventArgs e)
    {
        // A lone Alt arrives as Key.System with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        int vk = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code or one above 255 are ignored, and listening goes on.
        if (vk <= 0 || vk > 255) return;
        if (vk is 0xBB or 0xBD or 0x77 or 0x78 or 0x7A or 0x6B or 0x6D)
        {
            StopListening($"{ControlMap.KeyName(vk)} is used by the game window; pick another key.");
            return;
        }
        Row row = listening!;
        // Removes this control's previous keys and the same key from any other control, so after
        // this one key drives one control.
        binds.RemoveAll(x => x.IsKey && (x.Control == row.Def.Id || x.Index == vk));
        binds.Add(new Binding { Control = row.Def.Id, Device = "keyboard", Kind = "key", Index = vk });
        ControlMap.Save(binds);
        StopListening(null);
        ShowRows();
    }

    /// <summary>
    /// Only keyboard bindings are replaced by the defaults; device bindings stay.
    /// </summary>
    private void ResetKeys_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Put the keyboard back to its default keys?", "Controls", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        StopListening(null);
        binds.RemoveAll(x => x.IsKey);
        binds.AddRange(ControlMap.DefaultKeys());
        ControlMap.Save(binds);
        ShowRows();
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Ffb_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The named text blocks can still be null when this handler runs, so it returns until all
        // three exist.
        if (SpringText is null || DamperText is null || BoostText is null) return;
        SpringText.Text = $"{Spring.Value:0}%";
        DamperText.Text = $"{Damper.Value:0}%";
        BoostText.Text = $"{Boost.Value:0}%";
    }

    private void ApplyWheel_Click(object sender, RoutedEventArgs e)
    {
        // Both fields must parse and lie in 0 to 3600, otherwise nothing is saved and the message
        // explains why.
        if (!double.TryParse(WheelDeg.Text, out double deg) || deg is < 0 or > 3600
            || !double.TryParse(SteerLock.Text, out double lockDeg) || lockDeg is < 0 or > 3600)
        {
            WheelSaved.Text = "  Enter degrees as numbers (0 to 3600).";
            return;
        }
        // Slider values are rounded to whole percents before saving along with the current
        // bindings.
        ControlMap.Save(binds, new ControlMap.WheelOptions
        {
            WheelDegrees = deg, SteerLock = lockDeg, ForceFeedback = Ffb.IsChecked == true,
            SteerBoost = Math.Round(Boost.Value), Spring = Math.Round(Spring.Value), Damper = Math.Round(Damper.Value),
        });
        WheelSaved.Text = "  Saved: used the next time the game starts.";
    }

    private void Devices_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    private void Tick(object? sender, EventArgs e)
    {
        // The live view updates only when a device is selected and its read succeeds; capture
        // below runs either way.
        if (Devices.SelectedItem is Device d && Joystick.Read(d.Id, out JOYINFOEX st))
        {
            for (int i = 0; i < 6; i++)
            {
                axisBars[i].Value = Joystick.Axis(st, i);
                // At least two bars show even when a device reports fewer axes.
                axisBars[i].Visibility = i < Math.Max(d.Axes, 2) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Bit i of the button mask is shown as button i+1, so a mask of 5 (bits 0 and 2) reads
            // "1, 3".
            var pressed = Enumerable.Range(0, 32).Where(i => (st.dwButtons >> i & 1) != 0).Select(i => (i + 1).ToString()).ToList();
            // A hat value of 0xFFFF is treated as centred; other values are divided by 100 for
            // display, so 27000 shows as 270°.
            buttonsText.Text = "Buttons held: " + (pressed.Count == 0 ? "none" : string.Join(", ", pressed))
                             + (st.dwPOV != 0xFFFF ? $"   ·   hat {st.dwPOV / 100}°" : "");
        }

        if (listening is not null) Listen();
    }

    /// <summary>
    /// The Tag of the clicked button carries its Row.
    /// </summary>
    private void Bind_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not Row row) return;
        if (row.IsKey)
        {
            listening = row;
            moving = null;
            listenStart = DateTime.Now;
            ListeningText.Text = $"{row.Def.Name}: press the key…   (Esc cancels)";
            Listening.Visibility = Visibility.Visible;
            return;
        }
        // The device list is read again so a controller connected since the last refresh can be
        // bound.
        devices = Joystick.List();
        if (devices.Count == 0)
        {
            MessageBox.Show("No game controllers found. Connect the wheel or pedals and click Refresh list.", "Controls");
            return;
        }
        baseline.Clear();
        foreach (Device dev in devices)
            if (Joystick.Read(dev.Id, out JOYINFOEX st)) baseline[dev.Id] = st;

        listening = row;
        moving = null;
        listenStart = DateTime.Now;
        ListeningText.Text = row.Def.Axis && row.Def.Id is "lx" or "rx"
            ? row.Def.Name + ": turn / push it to the RIGHT and back…   (Esc cancels)"
            : row.Def.Axis && row.Def.Id is "ly" or "ry"
                ? row.Def.Name + ": push it DOWN and back…   (Esc cancels)"
                : row.Def.Name + ": press the button or pedal (all the way) and release…   (Esc cancels)";
        Listening.Visibility = Visibility.Visible;
        Focus();                    // so Esc cancels
    }

    /// <summary>
    /// Runs on every timer tick while a row listens; the first device in list order that shows a
    /// new input wins.
    /// </summary>
    private void Listen()
    {
        Row row = listening!;
        // The 12-second timeout also covers keyboard rows, which otherwise wait for BindKey.
        if ((DateTime.Now - listenStart).TotalSeconds > 12) { StopListening(row.IsKey ? "No key pressed; try again." : "Nothing moved; try again."); return; }
        if (row.IsKey) return; // keyboard keys are read by BindKey from key events

        foreach (Device d in devices)
        {
            if (!baseline.TryGetValue(d.Id, out JOYINFOEX was) || !Joystick.Read(d.Id, out JOYINFOEX now)) continue;

            // Only buttons newly held since the baseline count: was 0b0101, now 0b0111 gives
            // 0b0010.
            uint pressed = now.dwButtons & ~was.dwButtons;
            // Buttons and hats are taken only while no axis sweep is running, so a button pressed
            // mid-sweep does not interrupt it.
            if (pressed != 0 && moving is null)
            {
                // The lowest new bit wins; for 0b0010 this is bit 1, stored as Index 1.
                int b = BitOperations.TrailingZeroCount(pressed);
                Add(new Binding { Control = row.Def.Id, Device = d.Key, Kind = "button", Index = b });
                return;
            }
            if (now.dwPOV != 0xFFFF && was.dwPOV == 0xFFFF && moving is null)   // a hat pressed
            {
                // Rounds to the nearest quarter turn; 31500 gives 3.5, which rounds to 4 and wraps
                // to 0, up.
                int dir = (int)Math.Round(now.dwPOV / 9000.0) % 4;             // 0 up, 1 right, 2 down, 3 left
                Add(new Binding { Control = row.Def.Id, Device = d.Key, Kind = "hat", Index = dir });
                return;
            }
            // Checks up to six axes, and at least two even if the device reports fewer.
            for (int a = 0; a < Math.Max(d.Axes, 2) && a < 6; a++)
            {
                uint v0 = Joystick.Axis(was, a), v1 = Joystick.Axis(now, a);
                if (moving is { } m && m.dev == d.Id && m.axis == a)
                {
                    // The rest value stays fixed and the extreme widens only when the new reading
                    // lies farther from rest: rest 32768, extreme 60000, reading 65000 makes 65000
                    // the new extreme.
                    uint lo = m.min, hi = Math.Abs((long)v1 - m.min) > Math.Abs(m.max - (long)m.min) ? v1 : m.max;
                    moving = (d.Id, a, lo, hi);
                    // The capture ends once the axis is back within 6000 of rest, or 6 seconds
                    // after it first jumped, so an axis left held still binds with the furthest
                    // point seen.
                    if (Math.Abs((long)v1 - lo) < 6000 || (DateTime.Now - moveStart).TotalSeconds > 6)
                    {
                        FinishAxis(d, a, lo, hi);
                        return;
                    }
                }
                else if (moving is null && Math.Abs((long)v1 - v0) > 20000)
                {
                    moving = (d.Id, a, v0, v1);
                    moveStart = DateTime.Now;
                }
            }
        }
    }

    private void FinishAxis(Device d, int axis, uint rest, uint extreme)
    {
        Row row = listening!;
        Binding b = new() { Control = row.Def.Id, Device = d.Key, Kind = "axis", Index = axis };
        // Stick axes keep the full 0 to 65535 range, and only the direction of the sweep is
        // recorded.
        if (row.Def.Axis && row.Def.Id is "lx" or "ly" or "rx" or "ry")
        {
            b.Low = 0; b.High = 65535;
            // The prompt asks for right or down, so an extreme below rest (rest 32768, extreme 0)
            // means the axis runs the other way.
            b.Invert = extreme < rest;
            b.Deadzone = 0.04;
        }
        else
        {
            // Other axes, such as pedals, map from the rest point to the furthest point seen,
            // stored in sweep order, so Low may be above High.
            b.Low = rest; b.High = extreme;
            b.Deadzone = 0.05;
        }
        Add(b);
    }

    private void Add(Binding b)
    {
        // A new device binding replaces every device binding of the same control id, split halves
        // ("-" and "+") included, while keyboard bindings stay.
        binds.RemoveAll(x => DeviceBindingOf(x, b.Control));
        binds.Add(b);
        ControlMap.Save(binds);
        StopListening(null);
        ShowRows();
    }

    /// <summary>
    /// A null message hides the banner at once; otherwise the message stays for two seconds.
    /// </summary>
    private void StopListening(string? message)
    {
        listening = null;
        moving = null;
        if (message is null) { Listening.Visibility = Visibility.Collapsed; return; }
        ListeningText.Text = message;
        DispatcherTimer t = new() { Interval = TimeSpan.FromSeconds(2) };
        // Each message gets its own one-shot timer, and it leaves the banner visible if a new
        // capture has started meanwhile.
        t.Tick += (_, _) => { t.Stop(); if (listening is null) Listening.Visibility = Visibility.Collapsed; };
        t.Start();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not Row row) return;
        // Keyboard rows clear only their keys; device rows clear all their device bindings, split
        // halves included.
        if (row.IsKey) binds.RemoveAll(x => x.IsKey && x.Control == row.Def.Id);
        else binds.RemoveAll(x => DeviceBindingOf(x, row.Def.Id));
        ControlMap.Save(binds);
        ShowRows();
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // With no device bindings there is nothing to remove, so no question is asked.
        if (!binds.Any(x => !x.IsKey) || MessageBox.Show(
            "Remove all wheel, pedal and controller bindings? (The keyboard keeps its keys.)",
            "Controls", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        binds.RemoveAll(x => !x.IsKey);
        ControlMap.Save(binds);
        ShowRows();
    }

    /// <summary>
    /// Item behind each row of both lists; its Text is what the row shows for the current bindings.
    /// </summary>
    public class Row
    {
        public ControlDef Def { get; init; } = null!;
        public bool IsKey { get; init; }
        public string Text { get; set; } = "";
    }
}
