using System.Globalization;
using System.IO;

namespace MNRLauncher.Core;

/// <summary>
/// Which physical input each game control listens to. The bind list is handed to the game as a
/// flat text file, one binding per line:
///
///   control | device | kind | index | invert | deadzone | low | high
///
/// device is a joystick key or "keyboard"; kind is axis/button/hat/key; index is zero-based, and a
/// hat's four directions are indices 0 (up), 1 (right), 2 (down), 3 (left); a key's index is a
/// Windows virtual-key code. The last three fields only mean something for an axis: deadzone,
/// and low/high, the raw values an axis reports at each end. Anything after '#' is a comment.
/// </summary>
public class Binding
{
    public string Control { get; set; } = "";
    public string Device { get; set; } = "";       // joystick key or "keyboard"
    public string Kind { get; set; } = "axis";     // axis | button | hat | key
    public int Index { get; set; }
    public bool Invert { get; set; }
    public double Deadzone { get; set; }
    public double Low { get; set; }
    public double High { get; set; } = 65535;

    public bool IsKey => Kind == "key";    // Index is then a Windows virtual-key code

    public string Describe(IEnumerable<Joystick.Device> devices)
    {
        // A key binding ignores Device and Kind, so it shows no owner.
        if (IsKey)
            return ControlMap.KeyName(Index);
        // Device keys match ignoring case; an unplugged device still shows its saved key.
        string owner = devices.FirstOrDefault(d => d.Key.Equals(Device, StringComparison.OrdinalIgnoreCase))?.Name
                       ?? Device + " (not connected)";
        // Out-of-range indices are clamped for display only, so axis 9 reads as axis 5's name and
        // hat 7 as left, while the saved Index stays as it is.
        string what = Kind switch
        {
            "axis" => "axis " + Joystick.AxisNames[Math.Clamp(Index, 0, 5)] +
                      (Low > High ? " (reversed)" : "") + (Invert ? " inverted" : ""),
            "button" => $"button {Index + 1}",
            _ => "hat " + (new[] { "up", "right", "down", "left" })[Math.Clamp(Index, 0, 3)],
        };
        return what + "  ·  " + owner;
    }
}

/// <summary>One controllable thing in the game.</summary>
public record ControlDef(string Id, string Name, bool Axis, string Group);

public static class ControlMap
{
    /// <summary>Where the bindings and wheel options are saved.</summary>
    public static string File => Path.Combine(Paths.LauncherData, "controls.cfg");

    /// <summary>The keyboard bindings used when none have been saved.</summary>
    public static List<Binding> DefaultKeys() =>
        KeyControls.SelectMany(c => c.Keys.Select(k => new Binding
        { Control = c.Id, Device = "keyboard", Kind = "key", Index = k })).ToList();

    public static string KeyName(int vk)
    {
        // Digits and letters have virtual-key codes equal to their ASCII codes, so 0x41 shows as
        // "A".
        if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) return ((char)vk).ToString();
        // 0x60 to 0x69 are the numpad digits, so 0x63 shows as "Numpad 3".
        if (vk is >= 0x60 and <= 0x69) return "Numpad " + (vk - 0x60);
        return vk switch
        {
            0x25 => "Left arrow", 0x26 => "Up arrow", 0x27 => "Right arrow", 0x28 => "Down arrow",
            0x0D => "Enter", 0x08 => "Backspace", 0x20 => "Space", 0x09 => "Tab",
            0xA0 => "Left Shift", 0xA1 => "Right Shift",
            0xA2 => "Left Ctrl", 0xA3 => "Right Ctrl", 0xA4 => "Left Alt", 0xA5 => "Right Alt",
            0xBC => ",", 0xBE => ".", 0xBF => "/", 0xBA => ";", 0xDE => "'",
            0xDB => "[", 0xDD => "]", 0xDC => "\\", 0xC0 => "`", _ => System.Windows.Input.KeyInterop.KeyFromVirtualKey(vk) is { } k and not System.Windows.Input.Key.None ? k.ToString() : "key " + vk
        };
    }

    /// <summary>Whether the file has been written yet.</summary>
    public static bool Saved => System.IO.File.Exists(File);

    public static WheelOptions LoadOptions()
    {
        var o = new WheelOptions();
        if (!System.IO.File.Exists(File))
            return o;
        foreach (string raw in System.IO.File.ReadAllLines(File))
        {
            // Text after '#' is dropped before splitting, so a comment can never add fields.
            var f = raw.Split('#')[0].Split('|').Select(x => x.Trim()).ToArray();
            if (f.Length < 3 || f[0] != "option" ||
                !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                continue;
            switch (f[1])
            {
                case "wheel_degrees": o.WheelDegrees = v; break;
                // Zero or a negative lock would be meaningless, so it falls back to the 270
                // default.
                case "steer_lock": o.SteerLock = v > 0 ? v : 270; break;
                case "steer_boost": o.SteerBoost = v; break;
                // Any positive value turns force feedback on.
                case "ffb": o.ForceFeedback = v > 0; break;
                case "ffb_spring": o.Spring = v; break;
                case "ffb_damper": o.Damper = v; break;
            }
        }
        return o;
    }

    public static List<Binding> Load()
    {
        var list = new List<Binding>();
        // Without a file the keyboard defaults are returned with no pad bindings.
        if (!System.IO.File.Exists(File))
            return DefaultKeys();
        bool keysSaved = false;
        foreach (string raw in System.IO.File.ReadAllLines(File))
        {
            string line = raw.Split('#')[0];
            var f = line.Split('|').Select(x => x.Trim()).ToArray();
            // A field that is missing or unparsable takes its default, so shorter lines from older
            // writers still load.
            double D(int k, double def) =>
                f.Length > k && double.TryParse(f[k], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : def;
            // Only an explicit "0" disables saved keys; any other value counts as saved.
            if (f.Length >= 3 && f[0] == "option" && f[1] == "keys")
                keysSaved = f[2] != "0";
            // Lines with fewer than four fields are skipped, and so are all option lines, which
            // LoadOptions reads instead.
            if (f.Length >= 4 && f[0] != "option")
                list.Add(new Binding
                {
                    Control = f[0],
                    Device = f[1],
                    Kind = f[2],
                    Index = int.TryParse(f[3], out int i) ? i : 0,
                    Invert = f.Length > 4 && f[4] == "1",
                    Deadzone = D(5, 0),
                    Low = D(6, 0),
                    High = D(7, 65535)
                });
        }
        // A file written before keyboard bindings existed carries no saved keys, so it gets the defaults.
        if (!keysSaved)
        {
            // Any key lines in a file without the keys flag are replaced, so the defaults are
            // never added twice.
            list.RemoveAll(b => b.IsKey);
            list.AddRange(DefaultKeys());
        }
        return list;
    }

    /// <summary>Keeps the wheel options already in the file.</summary>
    public static void Save(List<Binding> list) => Save(list, LoadOptions());

    public static void Save(List<Binding> list, WheelOptions o)
    {
        Directory.CreateDirectory(Paths.LauncherData);
        // The header starts with '#', so both loaders treat it as a comment.
        var lines = new List<string> { "# control | device | kind | index | invert | deadzone | low | high   (written by the launcher; see re\\recomp\\input.c)" };
        lines.AddRange(list.Select(b => string.Join(" | ",
            b.Control, b.Device, b.Kind, b.Index, b.Invert ? 1 : 0,
            b.Deadzone.ToString("0.###", CultureInfo.InvariantCulture),
            b.Low.ToString("0", CultureInfo.InvariantCulture), b.High.ToString("0", CultureInfo.InvariantCulture))));
        // Options are written with InvariantCulture so they parse back the same way they are read,
        // whatever the user's locale.
        string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        // This line must always be written, or on the next load every saved key would be replaced
        // by the defaults.
        lines.Add("option | keys | 1");   // older files bound nothing but a pad
        lines.Add("option | wheel_degrees | " + N(o.WheelDegrees));
        lines.Add("option | steer_lock | " + N(o.SteerLock));
        lines.Add("option | steer_boost | " + N(o.SteerBoost));
        lines.Add($"option | ffb | {(o.ForceFeedback ? 1 : 0)}");
        lines.Add("option | ffb_spring | " + N(o.Spring));
        lines.Add("option | ffb_damper | " + N(o.Damper));
        // The whole file is rewritten each time; lines this code does not produce are not kept.
        System.IO.File.WriteAllLines(File, lines);
    }

    public class WheelOptions
    {
        public bool ForceFeedback { get; set; }
        public double WheelDegrees { get; set; } = 900;     // how far the wheel turns lock to lock
        public double SteerLock { get; set; } = 270;
        public double SteerBoost { get; set; } = 15;
        public double Spring { get; set; } = 35;
        public double Damper { get; set; } = 20;
    }

    /// <summary>
    /// Ids here are the control names written as the first field of each binding line.
    /// </summary>
    public static readonly ControlDef[] Controls =
    {
        new("lx", "Steering (left stick left/right)", true, "Driving"),
        new("r2", "Accelerate (R2)", true, "Driving"),
        new("l2", "L2", true, "Driving"),
        new("r1", "R1", false, "Driving"),
        new("ly", "Left stick up/down", true, "Driving"),
        new("square", "Square", false, "Buttons"),
        new("cross", "Cross", false, "Buttons"),
        new("circle", "Circle", false, "Buttons"),
        new("triangle", "Triangle", false, "Buttons"),
        new("l1", "L1", false, "Buttons"),
        new("start", "Start", false, "Buttons"),
        new("select", "Select", false, "Buttons"),
        new("up", "D-pad up", false, "Buttons"),
        new("down", "D-pad down", false, "Buttons"),
        new("left", "D-pad left", false, "Buttons"),
        new("right", "D-pad right", false, "Buttons"),
        new("l3", "L3 (left stick click)", false, "Buttons"),
        new("r3", "R3 (right stick click: players and friends list)", false, "Buttons"),
        new("rx", "Right stick left/right", true, "Buttons"),
        new("ry", "Right stick up/down", true, "Buttons"),
    };

    /// <summary>Every control the keyboard can drive, with its default virtual-key codes.</summary>
    public static readonly (string Id, string Name, int[] Keys)[] KeyControls =
    {
        ("left", "Steer left (D-pad left)", new[] { 37 }),
        ("right", "Steer right (D-pad right)", new[] { 39 }),
        ("up", "D-pad up", new[] { 38 }),
        ("down", "D-pad down", new[] { 40 }),
        ("r2", "Accelerate (R2)", new[] { 50 }),
        ("l2", "Brake / reverse (L2)", new[] { 49 }),
        ("cross", "Cross", new[] { 90, 32 }),
        ("circle", "Circle", new[] { 88 }),
        ("square", "Square", new[] { 65 }),
        ("triangle", "Triangle", new[] { 83 }),
        ("l1", "L1", new[] { 81 }),
        ("r1", "R1", new[] { 87 }),
        ("start", "Start", new[] { 13 }),
        ("select", "Select", new[] { 8 }),
        ("l3", "L3 (left stick click)", Array.Empty<int>()),
        ("r3", "R3 (players and friends list)", Array.Empty<int>()),
        ("rx-", "Right stick left", Array.Empty<int>()),
        ("rx+", "Right stick right", Array.Empty<int>()),
        ("ry-", "Right stick up", Array.Empty<int>()),
        ("ry+", "Right stick down", Array.Empty<int>()),
    };
}
