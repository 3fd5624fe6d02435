/*
 * Command-line example that initializes the gateway and runs the same sequence on every simulator
 * and physical target. For each target it connects, copies a file to the target, within it and
 * back, installs a package and starts an applet. It then enables both modes, prints their state,
 * disables them and disconnects. Main pairs the single Initialize with the final Dispose, and Run
 * handles one target at a time.
 */
using System;
using System.IO;
using Connect.Interop;

namespace Connect.Example
{
    /// <summary>
    /// Runs the library's jobs on every attached target. The arguments are
    /// file package appletClass username password sigFile.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly six arguments are required, and exit code 2 keeps a usage error apart from
            // the initialization failure's 1.
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: Example.exe file package appletClass username password sigFile");
                return 2;
            }

            if (!ConnectManager.Initialize())
            {
                Console.Error.WriteLine("The gateway could not be initialized.");
                return 1;
            }

            // Passing true for both filters lists simulators and physical targets together.
            foreach (ConnectTarget target in ConnectManager.ListTargets(true, true))
            {
                Run(target, args);
            }

            ConnectManager.Dispose();
            return 0;
        }

        static void Run(ConnectTarget target, string[] args)
        {
            Console.WriteLine("{0} on {1} (bridge {2})", target.Name, target.BridgeName, target.BridgeId);
            target.Connect();
            // A failed Connect is seen through Connected rather than an exception, and the target
            // is then skipped.
            if (!target.Connected)
            {
                Console.WriteLine("  not connected");
                return;
            }

            // The handler returns 0 so the enable goes on, because a nonzero answer stops it.
            target.PortalProgress += (sender, e) => { Console.WriteLine("  portal {0}%: {1}", e.PercentComplete, e.Message); return 0; };
            target.Progress += (sender, e) => Console.WriteLine("  progress {0}%: {1}", e.PercentComplete, e.Message);

            string name = Path.GetFileName(args[0]);
            // GetTempFileName has already created this file, so the copy back needs overwrite set
            // to true.
            string back = Path.GetTempFileName();
            // The first ConnectException ends the copy, install and start chain, but the enable
            // steps below still run.
            try
            {
                target.CopyFileToTarget(args[0], name, true);
                target.CopyFileWithinTarget(name, "copy of " + name, true);
                target.CopyFileFromTarget("copy of " + name, back, true);
                Console.WriteLine("  copied {0} to, within and back from the target into {1}", name, back);
                target.InstallPackage(args[1], 0, "example");
                Console.WriteLine("  installed {0}", args[1]);
                target.StartApplet(args[2], String.Empty, 0);
                Console.WriteLine("  started {0}", args[2]);
            }
            catch (ConnectException e)
            {
                Console.WriteLine("  " + e.Message);
            }

            string error = null;
            // EnableTep reports failure through its return code and the error string, not by
            // throwing.
            int hr = target.EnableTep(args[3], args[4], ref error);
            Console.WriteLine("  EnableTep: {0}, {1}", hr, error);
            Console.WriteLine("  EnableGtes: {0}", target.EnableGtes(args[5]));
            Console.WriteLine("  TepEnabled {0}, GtesEnabled {1}, ExpireDate {2}, Locked {3}, Expiring {4}",
                target.TepEnabled, target.GtesEnabled, target.ExpireDate, target.Locked, target.Expiring);

            // Both modes are disabled before the connection is dropped.
            target.DisableTep();
            target.DisableGtes();
            target.Disconnect();
        }
    }
}
