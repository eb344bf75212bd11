using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// These tests use the launcher's fixed port, so they share one class and never run at once. The
// launcher runs as a user runs it: its built exe under mono, with the stand-ins of stubs/ on PATH.
public class EngineTests : IDisposable
{
    const string AppUrl = "http://127.0.0.1:3847/";
    static readonly string appDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string enginePath = Path.Combine(appDir, "runtime", "JobProfitEngine.exe");
    readonly string browserLog = Path.GetTempFileName();
    Process launcher;

    public void Dispose()
    {
        if (launcher != null && !launcher.HasExited)
            launcher.Kill();
        File.Delete(browserLog);
        File.Delete(Path.Combine(appDir, "license-origin.txt"));
        foreach (Process p in Engines())
            p.Kill();
    }

    Process[] Engines()
    {
        return Process.GetProcessesByName("JobProfitEngine").Where(p => p.MainModule.FileName == enginePath).ToArray();
    }

    void StartLauncher()
    {
        var psi = new ProcessStartInfo("mono", "WorkbookLauncher.exe") { WorkingDirectory = appDir, UseShellExecute = false };
        psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(appDir, "../../../../stubs")) + ":" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["BROWSER_LOG"] = browserLog;
        launcher = Process.Start(psi);
    }

    void Launch()
    {
        StartLauncher();
        for (int i = 0; i < 80 && !File.ReadAllText(browserLog).Contains(AppUrl); i++)
            Thread.Sleep(250);
        Assert.Equal(AppUrl + "\n", File.ReadAllText(browserLog));
        Assert.True(Program.IsHealthy());
    }

    // The script is put back even when the run fails, so the other tests still find it.
    void WithoutEngineScript(Action run)
    {
        string script = Path.Combine(appDir, "server.js");
        File.Move(script, script + ".away");
        try
        {
            run();
        }
        finally
        {
            File.Move(script + ".away", script);
        }
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] ev);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    // The tray's Exit closes the hidden form. Here the form, or the error box that shares its
    // title, is asked to close the way a window manager asks it, with a WM_DELETE_WINDOW message;
    // xdotool waits for the window and finds it by its title.
    void CloseLauncherWindow()
    {
        var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"^" + new HiddenMainForm().Text + "$\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        long window = long.Parse(search.StandardOutput.ReadToEnd().Split('\n')[0]);
        IntPtr display = XOpenDisplay(null);
        // An XClientMessageEvent laid out in longs: type, serial, send_event, display, window,
        // message_type, format, then its data.
        var ev = new long[24];
        ev[0] = 33;
        ev[4] = window;
        ev[5] = XInternAtom(display, "WM_PROTOCOLS", false);
        ev[6] = 32;
        ev[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
        XSendEvent(display, window, false, 0, ev);
        XCloseDisplay(display);
        Assert.True(launcher.WaitForExit(10000));
    }

    [Fact]
    public void StartRunsTheEngineOpensTheBrowserAndExitStopsIt()
    {
        File.WriteAllText(Path.Combine(appDir, "license-origin.txt"), " http://localhost:9/licence \n");
        Launch();

        Process engine = Engines().Single();
        string[] env = File.ReadAllText("/proc/" + engine.Id + "/environ").Split('\0');
        Assert.Contains("HOST=127.0.0.1", env);
        Assert.Contains("PORT=3847", env);
        Assert.Contains("JOBPROFIT_LICENSING=1", env);
        Assert.Contains("JOBPROFIT_LICENSE_URL=http://localhost:9/licence", env);
        Assert.Contains(env, v => v.StartsWith("DATA_DIR=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));

        CloseLauncherWindow();
        Assert.True(engine.WaitForExit(5000));
    }

    [Fact]
    public void AnEngineAlreadyAnsweringIsReusedAndEndedOnExit()
    {
        var psi = new ProcessStartInfo(enginePath, "server.js") { WorkingDirectory = appDir, UseShellExecute = false };
        psi.EnvironmentVariables["HOST"] = "127.0.0.1";
        psi.EnvironmentVariables["PORT"] = "3847";
        Process leftover = Process.Start(psi);
        for (int i = 0; i < 40 && !Program.IsHealthy(); i++)
            Thread.Sleep(250);

        // Without server.js the launcher cannot start an engine of its own: it shows an error
        // instead of opening the browser, unless it reuses the leftover engine.
        WithoutEngineScript(Launch);
        Assert.Equal(leftover.Id, Engines().Single().Id);

        CloseLauncherWindow();
        Assert.True(leftover.WaitForExit(5000));
    }

    [Fact]
    public void AFailedStartEndsTheLauncherOnceItsErrorIsClosed()
    {
        WithoutEngineScript(() =>
        {
            StartLauncher();
            CloseLauncherWindow();
        });
        Assert.Equal("", File.ReadAllText(browserLog));
    }
}
