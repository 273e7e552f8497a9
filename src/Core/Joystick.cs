/*
 * Enumerates and polls game controllers through the WinMM joystick API. List probes a fixed range
 * of ids and keeps those that answer both a position query and a capabilities query. It names each
 * device from the registry OEM entry when one exists, else from the driver's product string.
 * Callers pass a Device's Id to Read for live state, then use Axis with an index into AxisNames to
 * pick one axis value.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MNRLauncher.Core;

/// <summary>WinMM joystick polling (index = enumeration order).</summary>
public static class Joystick
{
    public class Device
    {
        /// <summary>
        /// WinMM joystick id, the value Read expects.
        /// </summary>
        public uint Id { get; init; }
        public ushort Vid { get; init; }
        public ushort Pid { get; init; }
        public int Axes { get; init; }
        public int Buttons { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// Vendor and product ids as four uppercase hex digits each, e.g. Vid 0x1234 and Pid 0xAB
        /// give "1234:00AB".
        /// </summary>
        public string Key => $"{Vid:X4}:{Pid:X4}";
        public string Label => Name + "  (" + Key + ")";
    }

    /// <summary>
    /// Field order and sizes must match the native structure, since dwSize is taken from
    /// Marshal.SizeOf and WinMM fills it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JOYINFOEX
    {
        public uint dwSize, dwFlags;
        public uint dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
        public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOYCAPSW
    {
        public ushort wMid, wPid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons, wPeriodMin, wPeriodMax;
        public uint wRmin, wRmax, wUmin, wUmax, wVmin, wVmax;
        public uint wCaps, wMaxAxes, wNumAxes, wMaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
    }

    [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint joyGetDevCapsW(nuint id, out JOYCAPSW caps, uint size);

    private const uint JOY_RETURNALL = 0xFF;
    public static readonly string[] AxisNames = { "X", "Y", "Z", "R", "U", "V" };

    public static List<Device> List()
    {
        var found = new List<Device>();
        // Ids 0 through 15 are probed; an id whose position query fails has no usable device and
        // is skipped.
        for (uint id = 0; id < 16; id++)
        {
            var info = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
            if (joyGetPosEx(id, ref info) != 0) continue;
            if (joyGetDevCapsW(id, out var caps, (uint)Marshal.SizeOf<JOYCAPSW>()) != 0) continue;
            found.Add(new Device
            {
                Id = id, Vid = caps.wMid, Pid = caps.wPid,
                Name = OemName(caps.wMid, caps.wPid) ?? caps.szPname,
                Axes = (int)caps.wNumAxes, Buttons = (int)caps.wNumButtons,
            });
        }
        return found;
    }

    /// <summary>The peripheral manufacturer's name for the device, as Windows recorded it when it installed the device.</summary>
    private static string? OemName(ushort vid, ushort pid)
    {
        string path = $@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\VID_{vid:X4}&PID_{pid:X4}";
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                // Only a non-empty string value counts; a missing key, another value type or a
                // registry error moves on to the next hive, so the current user's entry wins over
                // the machine one.
                if (key?.GetValue("OEMName") is string { Length: > 0 } name) return name;
            }
            catch (Exception) { }
        }
        return null;
    }

    public static bool Read(uint id, out JOYINFOEX st)
    {
        st = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
        return joyGetPosEx(id, ref st) == 0;
    }

    /// <summary>
    /// Indices 0 to 5 follow AxisNames; any other index, including negatives, returns the V
    /// position.
    /// </summary>
    public static uint Axis(in JOYINFOEX s, int i) => i switch
    {
        0 => s.dwXpos, 1 => s.dwYpos, 2 => s.dwZpos, 3 => s.dwRpos, 4 => s.dwUpos, _ => s.dwVpos,
    };
}
