/*
 * Reads command-line switches to pick one run mode: a headless self-test, package verification, a
 * relaunched uninstall, a window capture, a scripted UI test, or the interactive setup window.
 * Switches are checked in a fixed order, so the first one matched wins. Switches that take a value
 * read it from the next argument. Any exception is sent to a file or a message box, depending on
 * the mode, and the process exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace CymeLia
{
public static class Product
{
    public const string Name = "Quantum TextMotion Lite";
    public const string Version = "1.0";
    public const string Id = "com.textmotion.lite.ae";
    public const int SizeKB = 14082;
}

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            int self = Array.IndexOf(args, "--self-test");
            if (self >= 0)
            {
                // The folder passed to the self-test also receives its result text as result.txt.
                string result = InstallEngine.SelfTest(args[self + 1]);
                File.WriteAllText(Path.Combine(args[self + 1], "result.txt"), result);
                return 0;
            }
            int verify = Array.IndexOf(args, "--verify");
            if (verify >= 0)
            {
                // The empty anonymous method fits any callback signature, so verification runs
                // without reporting progress.
                new InstallEngine().VerifyPackage(delegate { });
                return 0;
            }
            bool allUsers = Array.IndexOf(args, "--all-users") >= 0;
            bool uninstall = Array.IndexOf(args, "--uninstall") >= 0;
            // Uninstall first copies the running executable to a temp name such as
            // Quantum-Motions-Uninstall-<32 hex digits>.exe. It starts that copy with --relocated
            // and --all-users if given, then exits. The copy sees --relocated and skips this step,
            // so it never relaunches again.
            if (uninstall && Array.IndexOf(args, "--relocated") < 0)
            {
                string self_exe = Path.Combine(Path.GetTempPath(), "Quantum-Motions-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, self_exe);
                Process.Start(new ProcessStartInfo(self_exe, "--uninstall --relocated" + (allUsers ? " --all-users" : "")) { UseShellExecute = true });
                return 0;
            }
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            int capture = Array.IndexOf(args, "--capture");
            int uiTest = Array.IndexOf(args, "--ui-test");
            var window = new InstallerWindow(allUsers, uninstall, capture >= 0 || uiTest >= 0);
            if (capture >= 0)
            {
                window.Capture(args[capture + 1]);
                return 0;
            }
            if (uiTest >= 0)
            {
                // The event loop keeps running until the queued test calls Shutdown, and app.Run
                // returns that exit code: 0 on success, 1 on failure.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // BeginInvoke queues the test, so it only starts once app.Run below pumps the
                // dispatcher.
                window.Dispatcher.BeginInvoke(new Action(async delegate
                {
                    try
                    {
                        string script = await window.TestWizard(args[uiTest + 1]);
                        Directory.CreateDirectory(args[uiTest + 1]);
                        File.WriteAllText(Path.Combine(args[uiTest + 1], "ui-result.txt"), script);
                        app.Shutdown(0);
                    }
                    catch (Exception ex)
                    {
                        Directory.CreateDirectory(args[uiTest + 1]);
                        File.WriteAllText(Path.Combine(args[uiTest + 1], "ui-error.txt"), ex.ToString());
                        app.Shutdown(1);
                    }
                }));
                return app.Run();
            }
            // --review opens the window at step 2 instead of the first step.
            if (Array.IndexOf(args, "--review") >= 0)
                window.ShowStep(2);
            app.Run(window);
            return 0;
        }
        catch (Exception ex)
        {
            int self_test = Array.IndexOf(args, "--self-test");
            if (self_test >= 0)
            {
                Directory.CreateDirectory(args[self_test + 1]);
                File.WriteAllText(Path.Combine(args[self_test + 1], "error.txt"), ex.ToString());
            }
            else if (Array.IndexOf(args, "--capture") >= 0)
                File.WriteAllText("capture-error.txt", ex.ToString());
            else
                MessageBox.Show(ex.Message, "Quantum Motions Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
}
