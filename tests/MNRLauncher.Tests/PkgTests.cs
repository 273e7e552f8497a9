/*
 * Tests PkgInstaller on packages made by PkgBuilder with one content id: a DLC installing under
 * its title folder, an update overwriting files, malformed files refused before anything is
 * written, and a package turned into a mod. Items named with "../" check that no write leaves the
 * title or mod folder.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using MNRLauncher.Core;
using Xunit;

namespace MNRLauncher.Tests;

public class PkgTests : RootTest
{
    /// <summary>
    /// Its BCUS98167 part is the title folder that Title names.
    /// </summary>
    const string Id = "UP9000-BCUS98167_00-MNRDLCPACK000001";
    static string Title => Path.Combine(Paths.Hdd0, "game", "BCUS98167");

    static string Pkg(string name, int drm, params (string, byte[]?)[] items)
    {
        var path = Path.Combine(Paths.Root, name);
        PkgBuilder.Write(path, Id, drm, items);
        return path;
    }

    [Fact]
    public void ADlcPackageInstallsUnderItsTitleAndAgainAddsNothing()
    {
        // Larger than one 64 KB decryption piece, so the counter runs on across pieces.
        var kart = RandomNumberGenerator.GetBytes(150_000);
        // DRM type 2 and a folder item before its files.
        var pkg = Pkg("dlc.pkg", 2, ("USRDIR", null), ("USRDIR/DLC/kart.bin", kart), ("USRDIR/DLC/a.txt", [7]));

        Assert.Equal(Id, PkgInstaller.ContentId(pkg));
        Assert.True(PkgInstaller.IsDlc(pkg));
        Assert.Equal((Id, 2), PkgInstaller.Install(pkg, Paths.Hdd0, false, true));
        Assert.Equal(kart, File.ReadAllBytes(Path.Combine(Title, "USRDIR", "DLC", "kart.bin")));
        // A second install of the same package writes no files.
        Assert.Equal(0, PkgInstaller.Install(pkg, Paths.Hdd0, false, true).Files);
    }

    [Fact]
    public void AnUpdateReplacesFilesAndNoEntryLeavesTheTitleFolder()
    {
        var old = Put("hdd0/game/BCUS98167/USRDIR/data.bin", "old");
        // DRM type 3; the second item tries to climb above the title folder.
        var pkg = Pkg("update.pkg", 3, ("USRDIR/data.bin", [1, 2, 3]), ("../../escaped.txt", [9]));

        // Only the in-folder file is written, and it replaces the old contents.
        Assert.Equal(1, PkgInstaller.Install(pkg, Paths.Hdd0, true, true).Files);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(old));
        Assert.False(File.Exists(Path.Combine(Paths.Hdd0, "escaped.txt")));
    }

    [Fact]
    public void WhatIsNotAWholePackageIsRefusedBeforeAnythingIsWritten()
    {
        var text = Put("notes.pkg", "not a package at all");
        // Plain text fails at ContentId with a message naming the file.
        Assert.Contains("is not a PS3 package", Assert.Throws<InvalidDataException>(() => PkgInstaller.ContentId(text)).Message);

        var pkg = Pkg("dlc.pkg", 2, ("USRDIR/a.bin", new byte[100]), ("USRDIR/b.bin", new byte[100]));
        var bytes = File.ReadAllBytes(pkg);
        // Cut short: the header's total size is more than the file holds.
        File.WriteAllBytes(pkg, bytes[..^30]);
        Assert.Throws<InvalidDataException>(() => PkgInstaller.Install(pkg, Paths.Hdd0, false, true));
        // A data area ending after the table and names leaves both items past its end.
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(0x28), 2 * 32 + 2 * 16);
        File.WriteAllBytes(pkg, bytes);
        Assert.Throws<InvalidDataException>(() => PkgInstaller.Install(pkg, Paths.Hdd0, false, true));
        // Neither refusal created the install root.
        Assert.False(Directory.Exists(Paths.Hdd0));
    }

    [Fact]
    public void APackageModKeepsWhatTheGameReadsFromUsrdir()
    {
        var pkg = Pkg("Neon Karts.pkg", 3, ("PARAM.SFO", [0]), ("USRDIR", null), ("USRDIR/EBOOT.BIN", [1]),
                      ("USRDIR/karts/neon.bin", [2, 3]), ("USRDIR/readme.txt", [4]));
        Assert.False(PkgInstaller.IsDlc(pkg));

        // Files under USRDIR land in the mod's files folder with USRDIR dropped, so neon.bin and
        // readme.txt count 2; EBOOT.BIN and the file outside USRDIR are skipped.
        var res = PkgInstaller.ExtractMod(pkg, Paths.ModsDir);
        var mod = Assert.Single(ModManager.Scan(new Settings()));
        // The mod's name and id come from the package's file name without extension.
        Assert.Equal(("Neon Karts", "Neon Karts", 2, 2), (res.Name, mod.Id, res.Files, mod.FileCount));
        Assert.Equal([2, 3], File.ReadAllBytes(Path.Combine(mod.FilesDir, "karts", "neon.bin")));
        Assert.Equal(["PARAM.SFO", "USRDIR/EBOOT.BIN"], res.Skipped);

        // Exported and imported again, it is the same mod: its files are back under files/.
        var zip = Path.Combine(Paths.Root, "neon.zip");
        ModManager.Export(mod, zip);
        var back = ModManager.Import(zip);
        Assert.Equal([2, 3], File.ReadAllBytes(Path.Combine(back, "files", "karts", "neon.bin")));
        Assert.Equal("Neon Karts", ModManager.Scan(new Settings()).Single(m => m.Folder == back).Info.Name);
    }
}
