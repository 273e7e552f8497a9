/*
 * Reads and writes game options in an INI file at the install root through the Win32
 * profile-string calls. It also reports voice-chat prerequisites: the names of audio input
 * devices, and whether the codec modules, or an update file to take them from, can be found. Get
 * returns the caller's default for a missing key, and GetInt also falls back to that default when
 * the stored text is not an integer.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MNRLauncher.Core;

/// <summary>
/// <c>pc_settings.ini</c> in the MNR folder.
/// Missing values fall back to the given defaults.
/// </summary>
public static class PcSettings
{
    /// <summary>
    /// This property is named File, so it hides System.IO.File inside the class, and the file
    /// checks below spell out the full type name.
    /// </summary>
    public static string File => Path.Combine(Paths.Root, "pc_settings.ini");

    public static string Get(string section, string key, string def)
    {
        // The value is read into a 512-character buffer, so longer values come back truncated.
        var sb = new StringBuilder(512);
        GetPrivateProfileString(section, key, def, sb, sb.Capacity, File);
        return sb.ToString();
    }

    public static int GetInt(string section, string key, int def) =>
        int.TryParse(Get(section, key, def.ToString()), out int v) ? v : def;

    /// <summary>
    /// The success result of the write is discarded.
    /// </summary>
    public static void Set(string section, string key, string value) =>
        WritePrivateProfileString(section, key, value, File);

    // ---- voice chat -------------------------------------------------------------------

    public static List<string> Microphones()
    {
        var names = new List<string>();
        // Any exception from the native calls ends the scan and returns the names gathered so far.
        try
        {
            uint n = waveInGetNumDevs();
            // Devices whose capabilities call fails are left out, so a name's list position
            // matches its device id only when none fail.
            for (uint i = 0; i < n; i++)
            {
                var caps = new WaveInCaps();
                if (waveInGetDevCapsA(i, ref caps, (uint)Marshal.SizeOf<WaveInCaps>()) == 0) names.Add(caps.Name);
            }
        }
        catch (Exception) { }
        return names;
    }

    /// <summary>
    /// Whether the voice codec (libcelpenc/libcelpdec) is in place in the firmware folder,
    /// or a PS3UPDAT.PUP to take it from is on hand.
    /// Returns the status and a sentence about it.
    /// </summary>
    public static (string status, string text) VoiceCodec()
    {
        string firmware = Path.Combine(Paths.Root, "firmware");
        // Both codec modules must be present for "ready"; with only one, the search falls through
        // to the update file.
        if (System.IO.File.Exists(Path.Combine(firmware, "libcelpenc.prx")) &&
            System.IO.File.Exists(Path.Combine(firmware, "libcelpdec.prx")))
            return ("ready", "The voice codec is ready.");

        // The first existing candidate, in the order UpdateFileCandidates yields them, is
        // reported.
        foreach (string candidate in UpdateFileCandidates())
            if (System.IO.File.Exists(candidate))
                return ("found", "Found " + candidate + ": the codec is taken from it the next time the game starts.");

        return ("missing", "Voice chat needs the PS3 system update file (PS3UPDAT.PUP, from playstation.com). Put it in the MNR folder or pick it here.");
    }

    /// <summary>Where the PS3 update file is worth looking for.</summary>
    public static IEnumerable<string> UpdateFileCandidates()
    {
        yield return Path.Combine(Paths.Root, "extracted", "PS3_UPDATE", "PS3UPDAT.PUP");
        yield return Path.Combine(Paths.Root, "PS3UPDAT.PUP");
        yield return Path.Combine(Paths.Root, "firmware", "PS3UPDAT.PUP");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "PS3UPDAT.PUP");
    }

    /// <summary>
    /// Mirrors the ANSI device-capabilities layout with a 32-character name, matching the
    /// A-suffixed call it is passed to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveInCaps
    {
        public ushort Mid, Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats;
        public ushort Channels, Reserved;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(string s, string k, string d, StringBuilder r, int n, string f);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(string s, string k, string v, string f);
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Ansi)]
    private static extern uint waveInGetDevCapsA(nuint id, ref WaveInCaps caps, uint size);
}
