/*
 * Checks the command-line entry point, the flash service and the main window through xUnit facts.
 * Command-line facts call Program.Main with console output captured, then check the exit code and
 * the quoted key/value text it prints. Flash facts connect a BootClient to an Ecu built from the
 * bundled image, and that connection must exist before a FlashService uses it. Window facts find
 * controls by walking the control tree, click them, and read the static Theme state that persists
 * between runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xt660;
using Xt660.StandIn;
using Xunit;

public class CommandLineTests {
    /// <summary>
    /// The application base directory is the test output folder, and the bundled BIN/XDF files are
    /// resolved relative to it.
    /// </summary>
    static readonly string Bundle = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Late = Path.Combine(Bundle, "bins", "late.bin");

    /// <summary>
    /// Console.Out is process-wide, so it is swapped for a StringWriter and restored in finally,
    /// even when Main throws, so that later writes are not captured.
    /// </summary>
    static int Run(out string output, params string[] args) {
        var writer = new StringWriter(); var old = Console.Out; Console.SetOut(writer);
        try { return Program.Main(args); } finally { Console.SetOut(old); output = writer.ToString(); }
    }
    /// <summary>
    /// The 32-hex-digit "N" Guid prefix gives each call its own file name, so facts never overwrite
    /// each other's inputs.
    /// </summary>
    static string Temp(string name, byte[] bytes) { string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name); File.WriteAllBytes(path, bytes); return path; }

    [Fact] public void VerifyBundleReportsEachDefinition() {
        Assert.Equal(0, Run(out string output, "--verify-bundle"));
        Assert.Contains("Verified 2 BIN/XDF pairs", output);
    }

    [Fact] public void VerifyResourcesFindsFontsPinoutsAndLogo() {
        Assert.Equal(0, Run(out string output, "--verify-resources"));
        Assert.Contains("Barlow", output);
    }

    /// <summary>
    /// A missing path after --inspect and an unknown option both count as bad arguments, which give
    /// exit code 1.
    /// </summary>
    [Fact] public void BadArgumentsExitOne() {
        Assert.Equal(1, Run(out _, "--inspect"));
        Assert.Equal(1, Run(out _, "--unknown", "x"));
    }

    [Fact] public void InspectNamesBundledBin() {
        Assert.Equal(0, Run(out string output, "--inspect", Late));
        Assert.Contains("\"identity\":\"Stand-in late reference\"", output);
        Assert.Contains("\"checksum_pass\":true", output);
    }

    [Fact] public void ChangedByteIsBadUntilFixed() {
        // 0x6000 - 0x1800 = 0x4800; flipping one bit at that offset breaks the checksum without
        // making the code unrecognised.
        byte[] bytes = File.ReadAllBytes(Late); bytes[0x6000 - 0x1800] ^= 1;
        string changed = Temp(".bin", bytes), fixedCopy = changed + ".fixed.bin";
        Run(out string output, "--inspect", changed);
        Assert.Contains("\"checksum_pass\":false", output);
        Assert.Equal(0, Run(out _, "--fix", changed, fixedCopy));
        Run(out output, "--inspect", fixedCopy);
        Assert.Contains("\"checksum_pass\":true", output);
        // A fix whose output path equals its input path is refused with exit 1.
        Assert.Equal(1, Run(out _, "--fix", changed, changed));
    }

    [Fact] public void UnrecognisedCodeCannotBeFixed() {
        // Flipping a bit at 0x2000 - 0x1800 = 0x800 makes the image unmatched, and --fix refuses
        // such an image.
        byte[] bytes = File.ReadAllBytes(Late); bytes[0x2000 - 0x1800] ^= 1;
        string changed = Temp(".bin", bytes);
        Run(out string output, "--inspect", changed);
        Assert.Contains("\"matched\":false", output);
        Assert.Equal(1, Run(out _, "--fix", changed, changed + ".fixed.bin"));
    }

    /// <summary>
    /// Equal files exit 0 and different files exit 2, so the result is never confused with the
    /// bad-argument code 1.
    /// </summary>
    [Fact] public void CompareExitsZeroOnEqualAndTwoOnDifferent() {
        byte[] bytes = File.ReadAllBytes(Late);
        Assert.Equal(0, Run(out _, "--compare", Late, Temp(".bin", bytes)));
        bytes[100] ^= 1;
        Assert.Equal(2, Run(out _, "--compare", Late, Temp(".bin", bytes)));
    }
}

public class FlashTests {
    static readonly Library Library = new Library(AppDomain.CurrentDomain.BaseDirectory);
    static readonly byte[] Late = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bins", "late.bin"));

    /// <summary>
    /// Log messages are discarded, and the client is already connected against the library's known
    /// boot before any service gets it.
    /// </summary>
    static BootClient Connect(Ecu ecu) { var client = new BootClient(ecu, _ => { }); client.Connect(Library.KnownBoot(), CancellationToken.None); return client; }

    [Fact] public void ReadVerifiedReturnsTheEcuImage() {
        var ecu = new Ecu(Late);
        Assert.Equal(Late, new FlashService(Library, Connect(ecu), null).ReadVerified(CancellationToken.None));
    }

    [Fact] public void WriteBacksUpAndProgramsBlocksBelowAndAbove8000() {
        var ecu = new Ecu(Late); var client = Connect(ecu);
        byte[] tuned = (byte[])Late.Clone(); tuned[0x6000 - 0x1800] ^= 1;
        // XOR with 0xFF inverts each of the four bytes at 0xC000 - 0x1800 = 0xA800, so the changes
        // fall at addresses below and above 0x8000.
        for (int i = 0; i < 4; i++) tuned[0xC000 - 0x1800 + i] ^= 0xFF;
        string backups = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var service = new FlashService(Library, client, null);
        service.Write(tuned, backups);
        // The ECU must hold what PrepareWrite makes from tuned, not tuned itself, and the backup
        // must hold the image read before writing.
        Assert.Equal(Library.PrepareWrite(tuned), ecu.Image(Late.Length));
        Assert.Equal(Late, File.ReadAllBytes(service.BackupPath));
        // A second change at 0x4801 checks that a repeat write on the same connection also lands.
        tuned[0x6001 - 0x1800] ^= 1;
        service.Write(tuned, backups);
        Assert.Equal(Library.PrepareWrite(tuned), ecu.Image(Late.Length));
    }

    [Fact] public void DifferentBootIsRefused() {
        // 0xF800 - 0x1800 + 1808 = 0xE710; changing that byte makes PrepareWrite and Connect both
        // reject the image, and the client stays disconnected.
        byte[] other = (byte[])Late.Clone(); other[0xF800 - 0x1800 + 1808] ^= 1;
        Assert.Throws<InvalidDataException>(() => Library.PrepareWrite(other));
        var client = new BootClient(new Ecu(other), _ => { });
        Assert.Throws<IOException>(() => client.Connect(Library.KnownBoot(), CancellationToken.None));
        Assert.False(client.Connected);
    }

    [Fact] public void CancelledReadStopsTheConnection() {
        // The token is cancelled before the read starts, so the read must throw and also drop the
        // connection.
        var client = Connect(new Ecu(Late)); var cancel = new CancellationTokenSource(); cancel.Cancel();
        Assert.Throws<OperationCanceledException>(() => new FlashService(Library, client, null).ReadVerified(cancel.Token));
        Assert.False(client.Connected);
    }
}

public class WindowTests {
    static T Find<T>(Control root, Func<T, bool> match) where T : Control {
        // This is a depth-first search in child order that tests each child before its descendants
        // and returns null when nothing matches.
        return root.Controls.Cast<Control>().Select(c => c as T != null && match((T)c) ? (T)c : Find(c, match)).FirstOrDefault(c => c != null);
    }

    [Fact] public void NavigationSwitchesPagesAndThemeIsKept() {
        Theme.LoadPreference();
        using (var window = new MainWindow(new Library(AppDomain.CurrentDomain.BaseDirectory))) {
            window.Show(); Application.DoEvents();
            var pinouts = Find<PinoutPage>(window, _ => true);
            Find<ModernButton>(window, b => b.Text == "Pinouts").PerformClick();
            Assert.True(pinouts.Visible);
            Find<ModernButton>(window, b => b.Text == "Flash").PerformClick();
            Assert.False(pinouts.Visible);
            bool dark = Theme.IsDark;
            Find<ModernButton>(window, b => b.Text.EndsWith(" mode")).PerformClick();
            Assert.Equal(!dark, Theme.IsDark);
            // After setting the old value with false and reloading, the toggled value returns, so
            // the click stored the preference and this call did not.
            Theme.SetDark(dark, false); Theme.LoadPreference();
            Assert.Equal(!dark, Theme.IsDark);
        }
    }
}
