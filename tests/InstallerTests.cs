/*
 * Drives the installer in two ways. The window runs in-process by invoking the assembly's entry
 * point on an STA thread, and the tests work its controls through Invoke. The elevated steps run
 * as the built exe under mono, and the tests check its exit code and result file. The static
 * constructor puts stubs/ first on PATH once. Each test instance creates a fresh state folder,
 * exports it as APPX_STATE and removes the bundled certificate from LocalMachine TrustedPeople, so
 * every test starts untrusted; Dispose undoes both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the machine's certificate store and the stand-ins' state folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the installer as the program joins it: the window through its Main, the elevated steps as
// the built exe under mono, with stubs/ on PATH and an empty state folder for each test.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Package family name that the tests expect in registered.txt, and with "!FenriNex" appended
    /// in opened.txt.
    /// </summary>
    const string Family = "com.fenrinex.app_aqzg7b83zmy58";
    /// <summary>
    /// Run hands this path to mono, so the elevated steps use the same build that the window tests
    /// load in-process.
    /// </summary>
    static readonly string Exe = typeof(Installer).Assembly.Location;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own GUID-named folder.
    /// </summary>
    readonly string state = Path.Combine(Path.GetTempPath(), "appx-" + Guid.NewGuid().ToString("N"));
    readonly X509Certificate2 certificate;

    static InstallerTests()
    {
        // The test runner may copy the assemblies away, but the base directory stays in tests/bin.
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // Stubs come before same-named tools, and mono children inherit this PATH.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public InstallerTests()
    {
        Directory.CreateDirectory(state);
        // Set process-wide, so both the in-process window and the mono children see the same
        // folder.
        Environment.SetEnvironmentVariable("APPX_STATE", state);

        using (var stream = Installer.OpenResource("FenriNex.cer"))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // The resource stream is copied into a byte array for the X509Certificate2
            // constructor.
            certificate = new X509Certificate2(memory.ToArray());
        }

        // Removing the certificate up front clears trust left by an earlier run or test.
        Store(store => store.Remove(certificate));
    }

    public void Dispose()
    {
        Store(store => store.Remove(certificate));
        Directory.Delete(state, true);
    }

    [Fact]
    public void WindowNoteFollowsTrustAndCancelCloses()
    {
        var window = new Window();
        // Without trust the note starts with the request to add the certificate, and Secondary
        // closes the window with exit code 0.
        Assert.StartsWith("Windows запросит права администратора, чтобы добавить сертификат", window.Read(() => window.Note.Text));
        window.Click(window.Secondary);
        Assert.Equal(0, window.Exit());

        // With the certificate trusted, a new window shows the shorter note about installing only.
        Store(store => store.Add(certificate));
        window = new Window();
        Assert.Equal("Windows запросит права администратора, чтобы установить FenriNex.", window.Read(() => window.Note.Text));
        window.Click(window.Secondary);
        Assert.Equal(0, window.Exit());
    }

    [Fact]
    public void InstallThenOpenFromWindow()
    {
        var window = new Window();
        window.Click(window.Primary);
        // The install has finished once Secondary is visible again.
        Wait(() => window.Read(() => window.Secondary.Visible));

        // The note is the failure message, so a failed install reports its own error text.
        Assert.True(window.Read(() => window.Title.Text) == "FenriNex установлен", window.Read(() => window.Note.Text));
        Assert.Equal("Открыть FenriNex", window.Read(() => window.Primary.Visible ? window.Primary.Text : ""));
        Assert.True(IsTrusted());
        Assert.Equal(new[] { Family }, File.ReadAllLines(Path.Combine(state, "registered.txt")));

        // Primary now opens the app and the window closes.
        window.Click(window.Primary);
        Assert.Equal(0, window.Exit());
        var opened = Path.Combine(state, "opened.txt");
        Wait(() => File.Exists(opened));
        Assert.Equal(new[] { Family + "!FenriNex" }, File.ReadAllLines(opened));
    }

    [Fact]
    public void TrustStepTrustsCertificate()
    {
        var result = Path.Combine(state, "result.txt");

        Assert.Equal(0, Run("--trust \"" + result + "\""));
        // An empty result file means the trust step succeeded.
        Assert.Equal("", File.ReadAllText(result));
        Assert.True(IsTrusted());
    }

    [Fact]
    public void OtherArgumentShapeExitsOne()
    {
        // --install with one path instead of two is not a recognised argument shape.
        Assert.Equal(1, Run("--install \"" + Path.Combine(state, "result.txt") + "\""));
    }

    [Fact]
    public void InstallStepWithoutFenriNexFails()
    {
        var bundle = Path.Combine(state, "Other.msixbundle");
        var result = Path.Combine(state, "result.txt");
        // The manifest's Identity names another package, so no FenriNex package gets registered.
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("AppxMetadata/AppxBundleManifest.xml").Open()))
            writer.Write("<Bundle><Identity Name=\"com.other.app\" Publisher=\"CN=FenriNex\" Version=\"1.0.0.0\" /></Bundle>");

        Assert.Equal(1, Run("--install \"" + bundle + "\" \"" + result + "\""));
        Assert.Equal("Windows не добавила пакет FenriNex.", File.ReadAllText(result));
    }

    static int Run(string arguments)
    {
        // UseShellExecute false makes the child inherit PATH and APPX_STATE.
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false }))
        {
            // Waits at most two minutes.
            Assert.True(process.WaitForExit(120_000));
            return process.ExitCode;
        }
    }

    static void Wait(Func<bool> done)
    {
        // 1200 tries of 100 ms each gives a 120-second limit.
        for (var tries = 0; !done(); tries++)
        {
            Assert.True(tries < 1200, "timed out");
            Thread.Sleep(100);
        }
    }

    void Store(Action<X509Store> change)
    {
        using (var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            change(store);
        }
    }

    bool IsTrusted()
    {
        using (var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);
            // validOnly false matches the thumbprint whether or not the chain validates.
            return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0;
        }
    }

    // The installer's window, started by its Main on a UI thread of its own.
    sealed class Window
    {
        readonly Thread thread;
        readonly Form form;
        /// <summary>
        /// Stays -1 until Main returns.
        /// </summary>
        int exitCode = -1;

        public Window()
        {
            // Main gets an empty argument array, which opens the window instead of an elevated
            // step.
            thread = new Thread(() => exitCode = (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }))
            {
                // A background thread keeps a hung window from holding the test process open.
                IsBackground = true
            };
            // WinForms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // A window that an earlier failed test left open stays first in the list.
            var before = Application.OpenForms.Count;
            // The form must also have a handle, because Invoke fails without one.
            Wait(() => Application.OpenForms.Count > before && Application.OpenForms[before].IsHandleCreated);
            form = Application.OpenForms[before];
        }

        /// <summary>
        /// Control order decides which label is the title; the last label is the note.
        /// </summary>
        public Label Title => form.Controls.OfType<Label>().First();
        public Label Note => form.Controls.OfType<Label>().Last();
        public Button Primary => form.Controls.OfType<Button>().First();
        public Button Secondary => form.Controls.OfType<Button>().Last();

        public T Read<T>(Func<T> read) => (T)form.Invoke(read);

        public void Click(Button button) => form.Invoke((Action)button.PerformClick);

        public int Exit()
        {
            // Main must return within 60 seconds.
            Assert.True(thread.Join(60_000));
            return exitCode;
        }
    }
}
