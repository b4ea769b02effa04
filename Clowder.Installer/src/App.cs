/*
 * Reads the command-line switches once into static flags that other windows can read, then takes
 * exactly one startup path. The paths are a splash preview render, a headless program copy, the
 * main window after unpacking bundled files, or the splash screen. Switches match without regard
 * to case. A switch that needs a following value is ignored when it is the last argument.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Clowder.Core;

namespace Clowder.Installer
{
    public partial class App : Application
    {
        public static bool TestMode { get; private set; }

        public static bool AddAccountMode { get; private set; }

        public static bool RepairMode { get; private set; }

        public static bool NoSelfUpdate { get; private set; }

        public static string? RenderFolder { get; private set; }

        public static ClowderWorld? SelfTestWorld { get; private set; }

        public static string? SelfTestReport { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            var renderIndex = Array.FindIndex(e.Args, value => value.Equals("--render-screens", StringComparison.OrdinalIgnoreCase));
            // The argument after "--render-screens" is the folder, so "--render-screens out" gives
            // "out", while a trailing "--render-screens" leaves this null.
            RenderFolder = renderIndex >= 0 && renderIndex + 1 < e.Args.Length ? e.Args[renderIndex + 1] : null;
            // Asking for screen rendering also turns on test mode.
            TestMode = e.Args.Any(value => value.Equals("--test", StringComparison.OrdinalIgnoreCase)) || RenderFolder != null;
            AddAccountMode = e.Args.Any(value => value.Equals("--add-account", StringComparison.OrdinalIgnoreCase));
            RepairMode = e.Args.Any(value => value.Equals("--repair", StringComparison.OrdinalIgnoreCase));
            NoSelfUpdate = e.Args.Any(value => value.Equals("--no-self-update", StringComparison.OrdinalIgnoreCase));
            var programsIndex = Array.FindIndex(e.Args, value => value.Equals("--programs-url", StringComparison.OrdinalIgnoreCase));
            if (programsIndex >= 0 && programsIndex + 1 < e.Args.Length)
            {
                ProgramUpdates.UseTestManifest(e.Args[programsIndex + 1]);
            }
            var selfTestIndex = Array.FindIndex(e.Args, value => value.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
            // Self-test needs two values after the switch: "75" picks World75 and any other value
            // picks World99, then the report path follows.
            if (selfTestIndex >= 0 && selfTestIndex + 2 < e.Args.Length)
            {
                SelfTestWorld = e.Args[selfTestIndex + 1] == "75" ? ClowderWorld.World75 : ClowderWorld.World99;
                SelfTestReport = e.Args[selfTestIndex + 2];
                // Forcing add-account mode makes self-test take the main-window path below.
                AddAccountMode = true;
            }
            base.OnStartup(e);

            var splashIndex = Array.FindIndex(e.Args, value => value.Equals("--render-splash", StringComparison.OrdinalIgnoreCase));
            if (splashIndex >= 0 && splashIndex + 1 < e.Args.Length)
            {
                // The app ends only when Shutdown is called, so no window closing can end it
                // before the preview is written.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                SplashWindow.RenderPreview(e.Args[splashIndex + 1]);
                Shutdown();
                return;
            }

            var copyIndex = Array.FindIndex(e.Args, value => value.Equals("--copy-test", StringComparison.OrdinalIgnoreCase));
            if (copyIndex >= 0 && copyIndex + 1 < e.Args.Length)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Payload.Unpack(null);
                // Waits for the update check, discarding its progress reports, so the copy runs
                // after the check finishes.
                Task.Run(() => ProgramUpdates.CheckAsync((_, _) => { }, false)).GetAwaiter().GetResult();
                Clowder.Installer.MainWindow.CopyPrograms(e.Args[copyIndex + 1]);
                Shutdown();
                return;
            }

            // Render and self-test runs also arrive here through the flags they set.
            if (TestMode || AddAccountMode || RepairMode)
            {
                Payload.Unpack(null);
                MainWindow = new MainWindow();
                MainWindow.Show();
                return;
            }

            MainWindow = new SplashWindow();
            MainWindow.Show();
        }
    }
}
