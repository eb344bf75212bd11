/*
 * Launches a bundled engine executable as a local HTTP server on port 3847 and keeps a tray icon
 * for as long as it runs. Main either writes a hashed machine identifier to a file and exits, or
 * takes a named mutex so that a second launch only opens the browser. The first instance runs
 * WorkbookContext, which starts the engine, polls the health endpoint until it answers, and then
 * opens the browser. Closing the hidden form, the tray's Exit, application exit and session end
 * all call StopEngine, whose flag makes it act once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program
{
    const string MutexName = "Local\\JobProfitWorkbook.launcher";
    /// <summary>
    /// The port here must match the PORT variable that StartEngine passes to the engine.
    /// </summary>
    const string HealthUrl = "http://127.0.0.1:3847/api/health";
    const string AppUrl = "http://127.0.0.1:3847/";

    [STAThread]
    static void Main()
    {
        var args = Environment.GetCommandLineArgs();
        // This helper mode reports through exit codes: 3 when the output variable is unset
        // (nothing is written), 2 when no identifier could be derived (an empty file is written),
        // and 0 on success.
        if (args.Length >= 2 && args[1] == "--print-machine-id")
        {
            string outPath = Environment.GetEnvironmentVariable("JOBPROFIT_MACHINE_ID_OUT");
            if (string.IsNullOrEmpty(outPath))
            {
                Environment.Exit(3);
                return;
            }
            string machineId = MachineId() ?? "";
            File.WriteAllText(outPath, machineId);
            Environment.Exit(machineId.Length == 0 ? 2 : 0);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool created;
        // The mutex is requested as initially owned, so the first instance holds it until the
        // finally block releases it after the message loop ends.
        var mutex = new Mutex(true, MutexName, out created);
        if (!created)
        {
            // Another instance already owns the engine and tray, so this launch only shows the
            // page and exits.
            OpenBrowser();
            return;
        }

        try
        {
            Application.Run(new WorkbookContext());
        }
        finally
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    internal static void OpenBrowser()
    {
        // Mono before 6.12 throws on a shell-executed URL before it reaches its xdg-open fallback,
        // so on Unix the desktop's opener is started directly.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Process.Start(new ProcessStartInfo("xdg-open", AppUrl) { UseShellExecute = false });
        else
            Process.Start(new ProcessStartInfo(AppUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// Any failure, including a refused connection, a timeout or a non-success status that makes
    /// GetResponse throw, yields false instead of an exception.
    /// </summary>
    internal static bool IsHealthy()
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(HealthUrl);
            req.Timeout = 800;
            req.ReadWriteTimeout = 800;
            // With no proxy, the loopback request goes straight to the local server rather than
            // through a system-configured proxy.
            req.Proxy = null;
            using (var res = (HttpWebResponse)req.GetResponse())
                return res.StatusCode == HttpStatusCode.OK;
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts only the 36-character 8-4-4-4-12 form after trimming. For example, "
    /// 0a1b2c3d-0000-0000-0000-00000000000f " passes, while the same value wrapped in braces is 38
    /// long and fails.
    /// </summary>
    internal static bool IsUsableWindowsMachineGuid(string guid)
    {
        if (string.IsNullOrWhiteSpace(guid))
            return false;
        guid = guid.Trim();
        if (guid.Length != 36)
            return false;
        for (int i = 0; i < guid.Length; i++)
        {
            char ch = guid[i];
            // These four indexes are the hyphen positions of the 8-4-4-4-12 layout. Every other
            // position must be a hex digit in either case.
            if (i == 8 || i == 13 || i == 18 || i == 23)
            {
                if (ch != '-')
                    return false;
                continue;
            }
            bool hex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            if (!hex)
                return false;
        }
        return true;
    }

    internal static string ReadWindowsMachineGuid()
    {
        try
        {
            // The 64-bit registry view is requested explicitly, so a 32-bit process reads the same
            // key a 64-bit one would. Any exception while opening or reading yields null.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var crypto = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (crypto == null) return null;
                object raw = crypto.GetValue("MachineGuid");
                string s = Convert.ToString(raw ?? "");
                if (string.IsNullOrWhiteSpace(s)) return null;
                return s.Trim();
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null when the GUID is missing or malformed. Otherwise it returns the SHA-256 of the
    /// prefixed GUID as 64 lowercase hex characters (32 bytes at two characters each), so the raw
    /// GUID itself is not handed on.
    /// </summary>
    internal static string MachineId()
    {
        string guid = ReadWindowsMachineGuid();
        if (!IsUsableWindowsMachineGuid(guid))
            return null;
        var input = Encoding.UTF8.GetBytes("JobProfitWorkbook|v1|" + guid);
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(input);
            var sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }
}

/// <summary>
/// An invisible MainForm that gives the application context a window whose closing drives shutdown.
/// It is 1×1, fully transparent, placed manually at a far negative position, and kept out of the
/// taskbar.
/// </summary>
sealed class HiddenMainForm : Form
{
    public HiddenMainForm()
    {
        this.ShowInTaskbar = false;
        this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        this.Size = new Size(1, 1);
        this.Opacity = 0;
        this.StartPosition = FormStartPosition.Manual;
        this.Location = new Point(-32000, -32000);
        this.Text = "Job Profit Workbook";
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
            return p;
        }
    }
}

sealed class WorkbookContext : ApplicationContext
{
    readonly string appDir;
    readonly string nodePath;
    readonly NotifyIcon tray;
    Process nodeProcess;
    /// <summary>
    /// Set on the first StopEngine call. Later calls from the other shutdown events then return
    /// immediately.
    /// </summary>
    bool stopping;

    public WorkbookContext()
    {
        appDir = Path.GetDirectoryName(Application.ExecutablePath);
        nodePath = Path.Combine(appDir, "runtime", "JobProfitEngine.exe");

        MainForm = new HiddenMainForm();
        // Closing the MainForm also ends the context's message loop, so stopping the engine here
        // covers the tray's Exit path.
        MainForm.FormClosing += (s, e) => StopEngine();
        MainForm.FormClosed += (s, e) => { if (tray != null) tray.Visible = false; };

        tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Job Profit Workbook",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        tray.DoubleClick += (s, e) => Program.OpenBrowser();

        Application.ApplicationExit += (s, e) => StopEngine();
        // Any exception from subscribing is ignored, so startup continues without the session-end
        // hook.
        try { SystemEvents.SessionEnding += (s, e) => StopEngine(); } catch { }

        // StartEngine blocks this constructor, and so the UI thread, for up to about ten seconds
        // or more while it polls for readiness.
        if (!StartEngine())
        {
            tray.Visible = false;
            // Application.Run subscribes to ThreadExit only after this constructor, so the thread is
            // ended from the hidden form's Load, once the message loop runs. The return skips
            // opening the browser.
            MainForm.Load += (s, e) => ExitThread();
            return;
        }
        Program.OpenBrowser();
        tray.ShowBalloonTip(4000, "Job Profit Workbook",
            "The workbook is running. Use the tray icon to open it again or to exit.",
            ToolTipIcon.Info);
    }

    ContextMenuStrip BuildMenu()
    {
        return new ContextMenuStrip
        {
            Items =
            {
                { "Open Job Profit Workbook", null, (s, e) => Program.OpenBrowser() },
                new ToolStripSeparator(),
                { "Exit", null, (s, e) =>
                    {
                        // While the hidden form is alive, closing it runs StopEngine through
                        // FormClosing, hides the tray icon through FormClosed and ends the loop.
                        // The else branch does the same steps by hand.
                        if (MainForm != null && !MainForm.IsDisposed)
                            MainForm.Close();
                        else
                        {
                            StopEngine();
                            tray.Visible = false;
                            ExitThread();
                        }
                    } }
            }
        };
    }

    bool StartEngine()
    {
        // A server already answering on the port is treated as success. In that case nodeProcess
        // stays null, and only KillPackagedNode can stop an engine process later.
        if (Program.IsHealthy()) return true;

        if (!File.Exists(nodePath) || !File.Exists(Path.Combine(appDir, "server.js")))
        {
            MessageBox.Show("Job Profit Workbook could not find its files. Please reinstall.", "Job Profit Workbook",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        var psi = new ProcessStartInfo
        {
            FileName = nodePath,
            Arguments = "server.js",
            WorkingDirectory = appDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        psi.EnvironmentVariables["HOST"] = "127.0.0.1";
        psi.EnvironmentVariables["PORT"] = "3847";
        psi.EnvironmentVariables["DATA_DIR"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JobProfitWorkbook", "data");
        psi.EnvironmentVariables["JOBPROFIT_LICENSING"] = "1";
        // The identifier is passed only when one was derived, so the engine sees no variable at
        // all rather than an empty one.
        string machineId = Program.MachineId();
        if (!string.IsNullOrEmpty(machineId))
            psi.EnvironmentVariables["JOBPROFIT_MACHINE_ID"] = machineId;
        string fileMarker = Path.Combine(appDir, "license-origin.txt");
        // An optional marker file beside the executable supplies the license URL. A blank file
        // after trimming is ignored.
        if (File.Exists(fileMarker))
        {
            string origin = File.ReadAllText(fileMarker).Trim();
            if (origin.Length > 0)
                psi.EnvironmentVariables["JOBPROFIT_LICENSE_URL"] = origin;
        }

        try
        {
            nodeProcess = Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Job Profit Workbook could not start.\n\n" + ex.Message, "Job Profit Workbook",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        bool ready = false;
        // There are at most 40 rounds of a 250 ms sleep plus a health check of up to 800 ms each,
        // so the wait lasts at least 10 s. It stops early if the engine process exits.
        for (int i = 0; i < 40; i++)
        {
            if (nodeProcess.HasExited) break;
            Thread.Sleep(250);
            if (Program.IsHealthy()) { ready = true; break; }
        }

        if (!ready)
        {
            // This kills the started process and also sets the stopping flag, so later shutdown
            // events do nothing.
            StopEngine();
            MessageBox.Show("Job Profit Workbook started but did not become ready. Try again, or close it from the tray if it is already open.",
                "Job Profit Workbook", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        return true;
    }

    void StopEngine()
    {
        if (stopping) return;
        stopping = true;
        // The wait of up to 4 s lets the process actually end before the by-name sweep that
        // follows. Errors, such as the process exiting in between, are ignored.
        if (nodeProcess != null && !nodeProcess.HasExited)
        {
            try { nodeProcess.Kill(); nodeProcess.WaitForExit(4000); }
            catch { }
        }
        KillPackagedNode();
    }

    /// <summary>
    /// Kills every process with the engine's name whose executable path equals nodePath, compared
    /// case-insensitively, so engines from other install folders are left running.
    /// </summary>
    void KillPackagedNode()
    {
        Process[] procs;
        try { procs = Process.GetProcessesByName("JobProfitEngine"); }
        catch { return; }
        foreach (Process p in procs)
        {
            try
            {
                // Reading MainModule can throw for processes this one cannot inspect. Such
                // processes are skipped, and each Process object is disposed either way.
                string path = p.MainModule.FileName;
                if (string.Equals(path, nodePath, StringComparison.OrdinalIgnoreCase))
                    p.Kill();
            }
            catch { }
            finally { p.Dispose(); }
        }
    }
}
