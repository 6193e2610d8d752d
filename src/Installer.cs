/*
 * Installs an app package that is embedded in this executable, and first makes sure the machine
 * trusts the package's signing certificate. The unelevated run checks the certificate, shows the
 * window, and calls Install on a background thread. Install relaunches this same executable
 * elevated, once with --trust if the certificate is not yet trusted and once with --install. Each
 * elevated child reports 0 or 1 as its exit code and writes its message to a result file in a
 * per-run temp folder. The parent then registers the package for the current user by family name,
 * and the window offers to launch it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

// Ставит FenriNex из MSIX: добавляет сертификат издателя в «Доверенные лица»
// и регистрирует пакет для текущего пользователя. Пакет подписан самим собой,
// без этого Windows его не примет.

internal static class Installer
{
    /// <summary>
    /// Names of the manifest resources read through OpenResource. They must match the embedded
    /// names exactly, or OpenResource throws.
    /// </summary>
    const string CertificateResource = "FenriNex.cer";
    const string BundleResource = "FenriNex.msixbundle";

    // Сколько ждать процесса с правами администратора и PowerShell.
    const int ElevatedTimeoutMs = 1_800_000;
    /// <summary>
    /// 900_000 ms is 15 minutes, and ElevatedTimeoutMs is 1_800_000 ms, or 30 minutes. An elevated
    /// step that runs a single PowerShell call therefore fits inside the parent's wait.
    /// </summary>
    const int PowerShellTimeoutMs = 900_000;

    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Повысившие себя процессы: --trust и --install возвращают 0 или 1 кодом выхода,
        // а текст результата пишут в файл, потому что stdout у них недоступен.
        if (args.Length == 2 && args[0] == "--trust")
            return RunElevatedStep(args[1], () =>
            {
                // On success the trust step has no text, so an empty string goes to the result
                // file.
                TrustPublisher();
                return "";
            });

        // The argument order is the bundle path, then the result path, which is how Install builds
        // the --install command.
        if (args.Length == 3 && args[0] == "--install")
            return RunElevatedStep(args[2], () => Provision(args[1]));

        // Any other argument shape exits with 1 and shows no UI.
        if (args.Length != 0)
            return 1;

        try
        {
            bool needsTrust;
            // The certificate is disposed right away. The window only needs the flag, which picks
            // the wording of its note.
            using (var certificate = ReadCertificate())
                needsTrust = !IsTrusted(certificate);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Run blocks until the window closes. Install failures are shown inside the window, so
            // the exit code is still 0.
            Application.Run(new InstallerWindow(needsTrust));
            return 0;
        }
        catch (Exception error)
        {
            // This catches failures before or while the window runs, such as a missing resource or
            // an unreadable certificate store.
            MessageBox.Show("Не удалось установить FenriNex.\n\n" + error.Message,
                "FenriNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Возвращает семейство пакета. isRegistered указывает, что пакет зарегистрирован
    // у текущего пользователя и его можно запускать, ничего больше не ожидая.
    internal static string Install(out bool isRegistered)
    {
        // A GUID in "N" format, which is 32 hex digits, gives each run its own folder. This keeps
        // the FileMode.CreateNew copy below from meeting an existing file.
        var work = Path.Combine(Path.GetTempPath(), "FenriNex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);

        try
        {
            var result = Path.Combine(work, "result.txt");

            using (var certificate = ReadCertificate())
            {
                // The elevated trust step is skipped when the certificate is already trusted.
                if (!IsTrusted(certificate))
                {
                    // A zero exit code alone does not count as success; the store is checked
                    // again. Paths are quoted because the temp path may contain spaces.
                    if (RunElevated("--trust \"" + result + "\"") != 0 || !IsTrusted(certificate))
                        throw new InvalidOperationException(
                            ReadResult(result, "Windows не подтвердила доверие к сертификату FenriNex."));
                }
            }

            // PowerShell читает пакет с диска, поэтому временный файл нужен даже
            // из однофайлового запуска.
            var bundle = Path.Combine(work, BundleResource);
            using (var source = OpenResource(BundleResource))
            using (var target = File.Open(bundle, FileMode.CreateNew, FileAccess.Write))
                source.CopyTo(target);

            // Deletes the trust step's result file so the install step's result cannot be confused
            // with leftover text.
            File.Delete(result);

            // When the user declines the UAC prompt, RunElevated throws a Win32Exception, which
            // the window treats as a quiet close.
            if (RunElevated("--install \"" + bundle + "\" \"" + result + "\"") != 0)
                throw new InvalidOperationException(
                    ReadResult(result, "Установка с правами администратора не удалась."));

            // Provision reports the family name through stderr, so the result file holds
            // "com.fenrinex.app_" plus the publisher id. An empty result becomes an empty family
            // name here rather than an error.
            var family = ReadResult(result, "");

            string registration;
            // Success depends only on PowerShell's exit code. When it is false, the window says
            // the app will appear after the next sign-in.
            isRegistered = RunPowerShell(
                "Add-AppxPackage -RegisterByFamilyName -MainPackage $env:FENRINEX_INSTALL_ARGUMENT",
                family, out registration);

            return family;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the returned family or the original
            // exception, and the folder may stay behind.
            try { Directory.Delete(work, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    static string ReadResult(string result, string fallback)
    {
        // Trimming removes the newline that WriteLine leaves on stderr, so whitespace-only text
        // falls back too.
        var text = File.Exists(result) ? File.ReadAllText(result).Trim() : "";
        return text.Length > 0 ? text : fallback;
    }

    static int RunElevated(string arguments)
    {
        // The runas verb needs UseShellExecute set to true. The child is this same executable,
        // started from its own assembly location.
        using (var process = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, arguments)
        {
            UseShellExecute = true,
            Verb = "runas"
        }))
        {
            // With shell execute, Process.Start can return null when no new process is created.
            if (process == null)
                throw new InvalidOperationException("Не удалось запустить установку.");

            // On timeout the elevated child is not killed here, and the exception reaches the
            // window as an error.
            if (!process.WaitForExit(ElevatedTimeoutMs))
                throw new TimeoutException("Установка с правами администратора не ответила за 30 минут.");

            return process.ExitCode;
        }
    }

    /// <summary>
    /// Runs inside the elevated child and turns the step's outcome into an exit code plus message
    /// text. If the text cannot be written, it returns 1 even after a successful step, because the
    /// parent could not read the result.
    /// </summary>
    static int RunElevatedStep(string result, Func<string> step)
    {
        string text;
        int code;

        try
        {
            text = step();
            code = 0;
        }
        catch (Exception error)
        {
            text = error.Message;
            code = 1;
        }

        try { File.WriteAllText(result, text); }
        catch (IOException) { return 1; }
        catch (UnauthorizedAccessException) { return 1; }

        return code;
    }

    static string Provision(string bundle)
    {
        string probe;
        // The package is added machine-wide, then the newest provisioned copy is looked up.
        // Casting to [version] sorts numerically, so 1.10 comes after 1.9. The name goes to stderr
        // because RunPowerShell captures only that stream.
        if (!RunPowerShell(
            "Add-AppxProvisionedPackage -Online -PackagePath $env:FENRINEX_INSTALL_ARGUMENT -SkipLicense | Out-Null; "
            + "$package = Get-AppxProvisionedPackage -Online | Where-Object DisplayName -eq 'com.fenrinex.app' | "
            + "Sort-Object { [version]$_.Version } | Select-Object -Last 1; "
            + "if (-not $package) { throw 'Windows не добавила пакет FenriNex.' }; "
            + "[Console]::Error.WriteLine($package.DisplayName + '_' + $package.PublisherId)",
            bundle, out probe))
            throw new InvalidOperationException(probe);

        return probe;
    }

    // Успех определяется по коду выхода, в output попадает stderr процесса.
    static bool RunPowerShell(string command, string argument, out string output)
    {
        // Аргумент передаётся через переменную окружения, а не в командной строке.
        var exe = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        // With ErrorActionPreference set to Stop, errors jump to the catch, which prints the
        // message and exits 1. The command sits inside a double-quoted -Command string, so it must
        // not contain double quotes.
        var info = new ProcessStartInfo(exe, "-NoLogo -NoProfile -NonInteractive -Command \""
            + "$ErrorActionPreference='Stop'; try { " + command + "; exit 0 }"
            + " catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // EnvironmentVariables only takes effect with UseShellExecute set to false. The child gets
        // this process's environment plus this variable.
        info.EnvironmentVariables["FENRINEX_INSTALL_ARGUMENT"] = argument;

        using (var process = Process.Start(info))
        {
            if (process == null)
            {
                output = "Не удалось запустить PowerShell.";
                return false;
            }

            // Читать поток до выхода процесса: иначе заполненный буфер остановит PowerShell.
            var read = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(PowerShellTimeoutMs))
            {
                // Kill can race with a normal exit and throw InvalidOperationException, or be
                // denied access with Win32Exception; both are ignored.
                try { process.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }

                output = "Windows не ответила за 15 минут.";
                return false;
            }

            // Result waits for stderr to reach its end, and that stream has closed because the
            // process has exited.
            output = read.Result.Trim();
            return process.ExitCode == 0;
        }
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    internal static Stream OpenResource(string name)
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        if (stream == null)
            throw new InvalidOperationException("В установщике отсутствует " + name);

        return stream;
    }

    static X509Certificate2 ReadCertificate()
    {
        using (var stream = OpenResource(CertificateResource))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            // The resource is copied into memory first because this constructor takes a byte
            // array.
            return new X509Certificate2(memory.ToArray());
        }
    }

    static bool IsTrusted(X509Certificate2 publisher)
    {
        using (var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);
            // The match is by thumbprint, and validOnly is false. A matching certificate therefore
            // counts as trusted even if it has expired or its chain does not validate.
            return store.Certificates.Find(X509FindType.FindByThumbprint,
                publisher.Thumbprint, false).Count > 0;
        }
    }

    static void TrustPublisher()
    {
        using (var certificate = ReadCertificate())
        using (var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
        {
            // The store is checked again here, in the elevated child, so an existing entry is not
            // added twice.
            if (IsTrusted(certificate))
                return;

            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
    }
}

internal sealed class InstallerWindow : Form
{
    // ERROR_CANCELLED: пользователь отказал в UAC. Это штатное прекращение, не ошибка.
    const int DeclinedByUser = 1223;
    /// <summary>
    /// 24 is the margin. 372 is the client width of 420 minus two margins.
    /// </summary>
    const int Gap = 24;
    const int ContentWidth = 372;

    readonly Label title;
    readonly Label note;
    readonly ProgressBar progress;
    readonly Button primary;
    readonly Button secondary;
    /// <summary>
    /// isBusy blocks user closing during an install. familyName is set only after a registered
    /// install, and it switches the primary button to launching.
    /// </summary>
    bool isBusy;
    string familyName;

    public InstallerWindow(bool needsTrust)
    {
        Text = "FenriNex";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Масштабирование по DPI: иначе при масштабировании экрана
        // текст наезжает на кнопки.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // These are the sizes at 96 DPI, and AutoScaleMode.Dpi scales them for other settings.
        ClientSize = new Size(420, 340);
        Font = SystemFonts.MessageBoxFont;

        var logo = new PictureBox
        {
            Image = Image.FromStream(Installer.OpenResource("Logo.png")),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(96, 96),
            Location = new Point((ClientSize.Width - 96) / 2, Gap)
        };

        title = new Label
        {
            Text = "Установка FenriNex",
            Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(Gap, 136),
            Size = new Size(ContentWidth, 32)
        };

        note = new Label
        {
            Text = needsTrust
                ? "Windows запросит права администратора, чтобы добавить сертификат издателя FenriNex в "
                    + "«Доверенные лица» и установить приложение."
                : "Windows запросит права администратора, чтобы установить FenriNex.",
            TextAlign = ContentAlignment.TopCenter,
            Location = new Point(Gap, 176),
            Size = new Size(ContentWidth, 100)
        };

        progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Location = new Point(Gap, 196),
            Size = new Size(ContentWidth, 8),
            Visible = false
        };

        secondary = new Button
        {
            Text = "Отмена",
            Size = new Size(140, 32),
            Location = new Point(ClientSize.Width - Gap - 140, ClientSize.Height - Gap - 32)
        };

        primary = new Button
        {
            Text = "Установить",
            Size = new Size(140, 32),
            Location = new Point(secondary.Left - 12 - 140, secondary.Top)
        };
        primary.Click += OnPrimaryClick;

        secondary.Click += (sender, e) => Close();

        // Enter triggers the primary button and Escape triggers the secondary one.
        AcceptButton = primary;
        CancelButton = secondary;

        Controls.AddRange(new Control[] { logo, title, note, progress, primary, secondary });
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Calls to Close() from code also arrive as UserClosing, which is why CloseQuietly clears
        // isBusy before closing. Shutdown and other close reasons are not blocked.
        if (isBusy && e.CloseReason == CloseReason.UserClosing)
            e.Cancel = true;

        base.OnFormClosing(e);
    }

    void OnPrimaryClick(object sender, EventArgs e)
    {
        if (familyName != null)
        {
            OpenApp();
            return;
        }

        StartInstall();
    }

    void StartInstall()
    {
        // Both buttons are hidden and closing is blocked, so the window stays up until the worker
        // reports back.
        isBusy = true;
        title.Text = "Установка FenriNex…";
        note.Visible = false;
        progress.Visible = true;
        primary.Visible = false;
        secondary.Visible = false;

        // The worker keeps the UI thread pumping messages during waits that can last 30 minutes.
        // As a background thread, it does not keep the process alive once the window closes.
        var thread = new Thread(() =>
        {
            Action apply;

            try
            {
                bool isRegistered;
                var family = Installer.Install(out isRegistered);
                apply = () => ShowDone(family, isRegistered);
            }
            catch (Exception error)
            {
                var win32 = error as System.ComponentModel.Win32Exception;
                // 1223 comes from Process.Start when the UAC prompt is refused, so the window
                // closes without an error.
                if (win32 != null && win32.NativeErrorCode == DeclinedByUser)
                    apply = CloseQuietly;
                else
                    apply = () => ShowError("Не удалось установить FenriNex", error.Message);
            }

            // Controls may only be changed on the UI thread, so the chosen outcome is queued
            // there.
            BeginInvoke(apply);
        });

        thread.IsBackground = true;
        thread.Start();
    }

    void ShowDone(string family, bool isRegistered)
    {
        isBusy = false;
        title.Text = "FenriNex установлен";
        progress.Visible = false;
        secondary.Text = "Закрыть";
        secondary.Visible = true;

        // This case means the package was installed machine-wide but the current-user registration
        // failed.
        if (!isRegistered)
        {
            // Пакет уже установлен, его увидит любой следующий вход в систему.
            note.Text = "FenriNex появится в меню «Пуск» после следующего входа в Windows.";
            note.Visible = true;
            secondary.Focus();
            return;
        }

        familyName = family;
        primary.Text = "Открыть FenriNex";
        primary.Visible = true;
        primary.Focus();
    }

    void ShowError(string heading, string message)
    {
        isBusy = false;
        title.Text = heading;
        note.Text = message;
        note.Visible = true;
        progress.Visible = false;
        primary.Visible = false;
        secondary.Text = "Закрыть";
        secondary.Visible = true;
        secondary.Focus();
    }

    void CloseQuietly()
    {
        isBusy = false;
        Close();
    }

    void OpenApp()
    {
        try
        {
            var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "explorer.exe");

            // The target is the family name, then "!", then the application id from the package
            // manifest. Explorer is started directly, so a missing app shows up in Explorer, not
            // as an exception here.
            Process.Start(new ProcessStartInfo(shell, @"shell:AppsFolder\" + familyName + "!FenriNex")
            {
                UseShellExecute = false
            });
            Close();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            ShowError("Не удалось открыть FenriNex",
                error.Message + "\n\nОткройте FenriNex через меню «Пуск».");
        }
    }
}
