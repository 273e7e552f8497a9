/*
 * Tests the launcher's work that needs no server, under the temporary root RootTest gives:
 * CreationStore scan, export and import, CreationInstaller.Check, ModManager import, export, order
 * and conflicts, ControlMap save and load, and BugReport.LastCrash. Creations are written by hand
 * as a bare .CMD header plus extra files under CreationsDir/1/DATA. Put writes a text file under
 * the root and returns its path.
 */
using System.IO.Compression;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

/// <summary>The jobs that need no server: creations on disk, mods, controls, the crash card.</summary>
public class LocalJobTests : RootTest
{
    /// <summary>
    /// Data("LOCAL/VEHICLE/x") gives CreationsDir/1/DATA/LOCAL/VEHICLE/x.
    /// </summary>
    private static string Data(string relative) => Path.Combine(Paths.CreationsDir, "1", "DATA", relative);

    /// <summary>A .CMD header holding just the magic and the id the checks read.</summary>
    private static byte[] Cmd(uint id)
    {
        var c = new byte[184];
        new byte[] { 0xBF, 0xDB, 0x1A, 0xCD }.CopyTo(c, 0);
        // The id is written big-endian at 96 by hand: 0x138A gives the bytes 00 00 13 8A.
        c[96] = (byte)(id >> 24); c[97] = (byte)(id >> 16); c[98] = (byte)(id >> 8); c[99] = (byte)id;
        return c;
    }

    /// <summary>
    /// Each extra file holds its own suffix as text, so the .SAV file reads ".SAV", which the
    /// import check compares.
    /// </summary>
    private static void Creation(string stem, uint id, params string[] extras)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(stem)!);
        File.WriteAllBytes(stem + ".CMD", Cmd(id));
        foreach (var x in extras) File.WriteAllText(stem + x, x);
    }

    [Fact]
    public void InstalledAndMineScanExportImportAndCheck()
    {
        Creation(Data("LOCAL/VEHICLE/0000138A_MyKart"), 0x138A, ".SAV", ".PNG", "_SMALL.PNG");
        var c = Assert.Single(CreationStore.Scan());
        // A LOCAL/VEHICLE creation scans as a Kart of source Mine, with four files: the .CMD and
        // the three extras.
        Assert.Equal(("0000138A_MyKart", "Kart", "Mine", 4), (c.Name, c.Kind, c.Source, c.Files.Count));

        var archive = Path.Combine(Paths.Root, "kart.mnrcreation");
        CreationStore.Export(c, archive, "me", "fast");
        // While the originals are present, every file of the archive collides.
        Assert.Equal(c.Files.Order(), CreationStore.Collisions(archive).Order());
        Directory.Delete(Paths.CreationsDir, true);
        // With the creations folder deleted nothing collides any more.
        Assert.Empty(CreationStore.Collisions(archive));
        // Import returns the manifest, holding the author given to Export.
        Assert.Equal("me", CreationStore.Import(archive).Author);
        Assert.Equal(".SAV", File.ReadAllText(Data("LOCAL/VEHICLE/0000138A_MyKart.SAV")));
        Assert.Equal(c.Files.Order(), Assert.Single(CreationStore.Scan()).Files.Order());

        // An entry pointing outside the creations folder is not written.
        var evil = Path.Combine(Paths.Root, "evil.mnrcreation");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open())) w.Write("{}");
            using (var w = new StreamWriter(zip.CreateEntry("files/../../escape.txt").Open())) w.Write("x");
        }
        CreationStore.Import(evil);
        // Import must not write outside the creations folder, so no escape.txt appears under game.
        Assert.False(File.Exists(Path.Combine(Paths.Hdd0, "game", "escape.txt")));

        // "NoIdHere" has no hex id at the start and "0000138A_Twin" reuses MyKart's id, so Check
        // covers three creations and reports both.
        Creation(Data("LOCAL/VEHICLE/NoIdHere"), 1, ".SAV", ".PNG");
        Creation(Data("LOCAL/VEHICLE/0000138A_Twin"), 0x138A, ".SAV", ".PNG");
        var found = CreationInstaller.Check();
        // The first line Check returns is the count.
        Assert.StartsWith("Checked 3 creation(s).", found[0]);
        Assert.Contains(found, f => f.Contains("NoIdHere: the name doesn't start with an id"));
        Assert.Contains(found, f => f.Contains("share the id 0000138A"));
    }

    [Fact]
    public void ModsImportExportCreateOrderAndConflicts()
    {
        var zip = Path.Combine(Paths.Root, "Big Mod.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("BigMod/files/DATA/x.bin").Open())) w.Write("big");
            using (var w = new StreamWriter(z.CreateEntry("BigMod/mod.json").Open())) w.Write("""{"name":"Big"}""");
        }
        // Every entry sits under a single top folder, BigMod; Import returns the new mod's folder.
        var big = ModManager.Import(zip);
        Assert.True(File.Exists(Path.Combine(big, "files", "DATA", "x.bin")));   // the top folder is stripped

        var s = new Settings();
        // With default settings, Scan finds this one mod.
        var mod = Assert.Single(ModManager.Scan(s));
        var exported = Path.Combine(Paths.Root, "out.mnrmod");
        ModManager.Export(mod, exported);
        // Importing the export adds a second copy rather than replacing the first, which is why
        // Scan later lists Big twice.
        var again = ModManager.Import(exported);
        Assert.Equal("big", File.ReadAllText(Path.Combine(again, "files", "DATA", "x.bin")));
        var small = ModManager.CreateEmpty("Small", "me");
        Put(Path.Combine(small, "files", "DATA", "x.bin"), "small");

        // EnabledMods names mod folders in priority order, Small first.
        s.EnabledMods = [Path.GetFileName(small), Path.GetFileName(big)];
        var mods = ModManager.Scan(s);
        // Enabled mods come in that order, then the disabled second copy of Big.
        Assert.Equal(["Small", "Big", "Big"], mods.Select(m => m.DisplayName));
        Assert.Equal([true, true, false], mods.Select(m => m.Enabled));
        // Only the enabled mods are compared; Small, listed first, wins the shared file.
        var conflict = Assert.Single(ModManager.Conflicts(mods.Where(m => m.Enabled)));
        Assert.Equal($"{Path.Combine("DATA", "x.bin")}: Small wins over Big", conflict);

        // A mod of files alone keeps its files folder through export and import.
        File.Delete(Path.Combine(again, "mod.json"));
        // `again` lost its mod.json above, so it is now a mod of files alone.
        ModManager.Export(ModManager.Scan(s).First(m => m.Folder == again), exported);
        Assert.True(File.Exists(Path.Combine(ModManager.Import(exported), "files", "DATA", "x.bin")));
    }

    [Fact]
    public void ControlsKeepEveryKindOfBindingAndOldFilesGetTheDefaultKeysOnce()
    {
        var saved = new List<Binding>
        {
            new() { Control = "cross", Device = "keyboard", Kind = "key", Index = 0x4B },
            new() { Control = "circle", Device = "joy1", Kind = "button", Index = 3 },
            new() { Control = "up", Device = "joy1", Kind = "hat", Index = 0 },
            new() { Control = "lx", Device = "wheel", Kind = "axis", Index = 0, Invert = true, Deadzone = 0.05, Low = 65535, High = 0 },
        };
        // Four bindings of every kind, one with invert, deadzone and a reversed range, saved with
        // wheel options.
        ControlMap.Save(saved, new ControlMap.WheelOptions { SteerLock = 300, ForceFeedback = true });
        ControlMap.Save(ControlMap.Load());   // keeps the wheel options already in the file
        var back = ControlMap.Load();
        Assert.Equal(saved.Select(b => (b.Control, b.Device, b.Kind, b.Index, b.Invert, b.Deadzone, b.Low, b.High)),
                     back.Select(b => (b.Control, b.Device, b.Kind, b.Index, b.Invert, b.Deadzone, b.Low, b.High)));
        var o = ControlMap.LoadOptions();
        // WheelDegrees is not set here, so 900 is the value Load gives when it is absent.
        Assert.Equal((300.0, true, 900.0), (o.SteerLock, o.ForceFeedback, o.WheelDegrees));

        // An older file of pipe-separated lines: its key line is dropped and the default keys are
        // put in, while the axis line is kept.
        File.WriteAllLines(ControlMap.File, ["lx | joy1 | axis | 0 | 0 | 0.1 | 0 | 65535", "cross | keyboard | key | 75"]);
        var old = ControlMap.Load();
        Assert.Equal(ControlMap.DefaultKeys().Count, old.Count(b => b.IsKey));
        // Key 75 (0x4B) from the old file is not among the bindings.
        Assert.DoesNotContain(old, b => b.IsKey && b.Index == 75);
        Assert.Single(old, b => b.Kind == "axis");
    }

    [Fact]
    public void CrashCardFindsAHostExceptionInTheNewestRunLogOnly()
    {
        // run_2.txt holds a host exception and is backdated five minutes, so a log written
        // afterwards is newer.
        var crashed = Put("logs/run_2.txt", "boot\n*** host exception at 0x1234\n");
        File.SetLastWriteTimeUtc(crashed, DateTime.UtcNow.AddMinutes(-5));
        // While it is the only log, its crash is found.
        Assert.Equal("run_2.txt", BugReport.LastCrash()?.File);

        Put("logs/last_run.txt", "boot\nquit normally\n");
        // The newest log ended normally, so no crash is reported though run_2.txt still holds one.
        Assert.Null(BugReport.LastCrash());
    }
}
