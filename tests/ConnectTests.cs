/*
 * xUnit tests that give each test its own temporary CONNECTGW_HOME directory. The directory holds
 * a targets file with a simulator on bridge 1 and a handset on bridge 7, plus one account. The
 * constructor initializes the manager, and Dispose releases it and deletes the directory. Helpers
 * rewrite the targets file, write input files and return the connected handset. The tests cover
 * counted initialization, target filtering, connecting, copying, installing, starting applets,
 * both enable modes, and the lock and expiry state derived from those modes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Connect.Interop.Tests
{
    /// <summary>
    /// Runs the library against the stand-in gateway in stubs/, with a fresh CONNECTGW_HOME for each
    /// test that lists one simulator and one handset.
    /// </summary>
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// Bridge name on the first targets line, and the target on it is expected to be the only
        /// simulator.
        /// </summary>
        const string Simulator = "Simulator Device Bridge";
        /// <summary>
        /// The handset's IMEI is expected back as both IMEI and Name, and it names the handset's
        /// directory under the home for installs and the applet log.
        /// </summary>
        const string Imei = "358240051111110";
        readonly string _home;

        public ConnectTests()
        {
            // A new GUID for each test means no test sees another test's files.
            _home = Path.Combine(Path.GetTempPath(), "connectgw-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_home);
            // Each line reads bridgeId|bridgeName|targetId|name, and the filtering test reads
            // bridge 7, "USB Bridge" and "sim-1" back from these fields.
            WriteTargets("1|" + Simulator + "|sim-1|Simulator One", "7|USB Bridge|" + Imei + "|Handset");
            // The account's last field matches the expiry window of about 7200 seconds that the
            // TEP test asserts.
            File.WriteAllText(Path.Combine(_home, "accounts"), "dev:secret:7200\n");
            // This must be set before Initialize, which fails when the variable points at a
            // missing directory.
            Environment.SetEnvironmentVariable("CONNECTGW_HOME", _home);
            Assert.True(ConnectManager.Initialize());
        }

        public void Dispose()
        {
            // This balances the constructor's Initialize, so tests that call Dispose themselves
            // initialize again before they end.
            ConnectManager.Dispose();
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Called with no lines, this leaves an empty targets file, so a later Connect finds no
        /// target.
        /// </summary>
        void WriteTargets(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(_home, "targets"), lines);
        }

        string WriteFile(string name, string text)
        {
            string path = Path.Combine(_home, name);
            File.WriteAllText(path, text);
            return path;
        }

        ConnectTarget ConnectedHandset()
        {
            // The false, true filter returns only the handset, and Single fails if more come back.
            ConnectTarget target = Assert.Single(ConnectManager.ListTargets(false, true));
            target.Connect();
            Assert.True(target.Connected);
            return target;
        }

        [Fact]
        public void InitializeIsCountedAcrossCallers()
        {
            // The count rises to 2, so one Dispose still leaves both targets listable.
            Assert.True(ConnectManager.Initialize());
            ConnectManager.Dispose();
            Assert.Equal(2, ConnectManager.ListTargets(true, true).Length);

            ConnectManager.Dispose();
            // At a count of zero, listing returns an empty array instead of throwing.
            Assert.Empty(ConnectManager.ListTargets(true, true));
            Assert.True(ConnectManager.Initialize());
        }

        [Fact]
        public void InitializeFailureReturnsFalseAndIsNotCounted()
        {
            // Dropping the constructor's count to zero makes the next Initialize actually read the
            // missing directory.
            ConnectManager.Dispose();
            Environment.SetEnvironmentVariable("CONNECTGW_HOME", Path.Combine(_home, "missing"));
            Assert.False(ConnectManager.Initialize());

            Environment.SetEnvironmentVariable("CONNECTGW_HOME", _home);
            // The failed call is not counted, so this one success is balanced by the class's
            // Dispose.
            Assert.True(ConnectManager.Initialize());
            Assert.Equal(2, ConnectManager.ListTargets(true, true).Length);
        }

        [Fact]
        public void ListTargetsFiltersSimulatorsAndPhysicalTargets()
        {
            Assert.Equal(2, ConnectManager.ListTargets(true, true).Length);
            Assert.Empty(ConnectManager.ListTargets(false, false));

            ConnectTarget simulator = Assert.Single(ConnectManager.ListTargets(true, false));
            Assert.Equal("Simulator One", simulator.Name);
            Assert.Equal("sim-1", simulator.TargetId);
            // The simulator has no IMEI.
            Assert.Null(simulator.IMEI);

            ConnectTarget handset = Assert.Single(ConnectManager.ListTargets(false, true));
            Assert.Equal(7u, handset.BridgeId);
            Assert.Equal("USB Bridge", handset.BridgeName);
            Assert.Equal(Imei, handset.IMEI);
            // The handset's Name is its IMEI, not "Handset" from the targets line.
            Assert.Equal(Imei, handset.Name);
        }

        [Fact]
        public void ConnectDisconnectAndDetachedTarget()
        {
            ConnectTarget target = ConnectedHandset();
            target.Disconnect();
            Assert.False(target.Connected);
            target.Connect();
            target.Dispose();
            Assert.False(target.Connected);

            // An emptied targets file makes Connect fail quietly, with no exception.
            WriteTargets();
            target.Connect();
            Assert.False(target.Connected);
        }

        [Fact]
        public void ConnectFallsBackToTheImeiOnly()
        {
            // Targets listed before the rewrite keep bridges 1 and 7.
            ConnectTarget[] targets = ConnectManager.ListTargets(true, true);
            // Both targets now sit on other bridges, so the privileged connect fails for both.
            WriteTargets("2|" + Simulator + "|sim-1|Simulator One", "8|USB Bridge|" + Imei + "|Handset");

            // Only the handset has an IMEI to fall back on, so only it reconnects, now on bridge
            // 8.
            targets[0].Connect();
            Assert.False(targets[0].Connected);
            targets[1].Connect();
            Assert.True(targets[1].Connected);
        }

        [Fact]
        public void CopiesFilesToWithinAndFromTheTarget()
        {
            ConnectTarget target = ConnectedHandset();
            string back = Path.Combine(_home, "back.txt");

            // Target-side paths may include a folder such as docs/.
            target.CopyFileToTarget(WriteFile("local.txt", "payload"), "docs/a.txt", false);
            target.CopyFileWithinTarget("docs/a.txt", "docs/b.txt", false);
            target.CopyFileFromTarget("docs/b.txt", back, false);
            Assert.Equal("payload", File.ReadAllText(back));
        }

        [Fact]
        public void CopyHonoursOverwriteAndReportsTheReturnCode()
        {
            ConnectTarget target = ConnectedHandset();
            string back = WriteFile("back.txt", "old");
            target.CopyFileToTarget(WriteFile("local.txt", "new"), "a.txt", false);

            // With overwrite off, an existing local file makes the copy throw and leaves that file
            // unchanged.
            ConnectException e = Assert.Throws<ConnectException>(() => target.CopyFileFromTarget("a.txt", back, false));
            Assert.NotEqual(0, e.ReturnCode);
            // The message gives the code in decimal and as eight hex digits, so a code of 5 would
            // read "5 (0x00000005)".
            Assert.Equal("Unable to copy file from target! - " + e.ReturnCode + " (0x" + e.ReturnCode.ToString("X8") + ")", e.Message);
            Assert.Equal("old", File.ReadAllText(back));

            target.CopyFileFromTarget("a.txt", back, true);
            Assert.Equal("new", File.ReadAllText(back));
            // A missing source throws even when overwrite is on.
            Assert.Throws<ConnectException>(() => target.CopyFileWithinTarget("missing.txt", "b.txt", true));
        }

        [Fact]
        public void InstallPackage()
        {
            ConnectTarget target = ConnectedHandset();

            target.InstallPackage(WriteFile("app.mpq", "package"), 1, "team");
            // The stored path contains the IMEI, then volume1 and team, which echo the 1 and
            // "team" arguments.
            Assert.Equal("package", File.ReadAllText(Path.Combine(_home, Imei, "volume1", "team", "app.mpq")));
            Assert.Throws<ConnectException>(() => target.InstallPackage(Path.Combine(_home, "missing.mpq"), 1, "team"));
        }

        [Fact]
        public void StartApplet()
        {
            ConnectTarget target = ConnectedHandset();

            target.StartApplet("0x01009ff0", "-verbose", 2);
            // Each log entry is class|arguments|number, and Trim drops the trailing line break.
            Assert.Equal("0x01009ff0|-verbose|2", File.ReadAllText(Path.Combine(_home, Imei, "applets.log")).Trim());
            // An empty applet class throws.
            Assert.Throws<ConnectException>(() => target.StartApplet("", "", 0));
        }

        [Fact]
        public void EnableTepReportsPortalProgressAndGrantsAPermit()
        {
            ConnectTarget target = ConnectedHandset();
            List<int> percents = new List<int>();
            target.PortalProgress += (sender, e) => { percents.Add(e.PercentComplete); return 0; };
            string error = null;

            // Success returns 0, and the portal progress must reach 100 percent.
            Assert.Equal(0, target.EnableTep("dev", "secret", ref error));
            Assert.Contains(100, percents);
            Assert.True(target.TepEnabled);
            Assert.Equal(ConnectData.Connect_TEPStatusEnum.Connect_TEPEnabled, target.TepStatus.state);
            // The window of 7100 to 7300 seconds absorbs the time that passes between the enable
            // and the check.
            Assert.InRange(target.TepExpireDate, DateTime.Now.AddSeconds(7100), DateTime.Now.AddSeconds(7300));

            target.DisableTep();
            Assert.False(target.TepEnabled);
        }

        [Fact]
        public void EnableTepFailureRaisesProgressAndHonoursTheCallback()
        {
            ConnectTarget target = ConnectedHandset();
            ProgressEventArgs progress = null;
            target.Progress += (sender, e) => progress = e;
            string error = null;

            int hr = target.EnableTep("dev", "wrong", ref error);
            Assert.NotEqual(0, hr);
            // On failure the error text ends with the returned code, and the same text is raised
            // through Progress.
            Assert.EndsWith("(error code " + hr + ")", error);
            Assert.Equal(error, progress.Message);
            Assert.False(target.TepEnabled);

            // A nonzero answer from PortalProgress goes back to the gateway and stops the enable.
            target.PortalProgress += (sender, e) => 1;
            Assert.NotEqual(0, target.EnableTep("dev", "secret", ref error));
            Assert.False(target.TepEnabled);
        }

        [Fact]
        public void EnableGtesFromASignatureFile()
        {
            ConnectTarget target = ConnectedHandset();

            Assert.Equal(0, target.EnableGtes(WriteFile("test.sig", "4102444800\n")));
            Assert.True(target.GtesEnabled);
            Assert.Equal(ConnectData.Connect_GTESStatusEnum.Connect_GTESEnabled, target.GtesStatus.state);
            // The expiry is returned in local time.
            Assert.Equal(new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), target.GtesExpireDate);

            target.DisableGtes();
            Assert.False(target.GtesEnabled);
            // A missing signature file gives a nonzero code rather than an exception.
            Assert.NotEqual(0, target.EnableGtes(Path.Combine(_home, "missing.sig")));
            Assert.False(target.GtesEnabled);
        }

        [Fact]
        public void LockAndExpiryFollowTheLaterMode()
        {
            ConnectTarget target = ConnectedHandset();
            List<string> changes = new List<string>();
            target.PropertyChanged += (sender, name) => changes.Add(name);
            string error = null;
            // A freshly connected handset starts locked and not expiring.
            Assert.True(target.Locked);
            Assert.False(target.Expiring);

            // An enabled mode whose expiry has passed still leaves the target locked.
            target.EnableGtes(WriteFile("old.sig", "1000\n"));
            Assert.True(target.GtesEnabled);
            Assert.True(target.Locked);

            target.EnableTep("dev", "secret", ref error);
            // The TEP expiry of about two hours unlocks the target, becomes ExpireDate and counts
            // as expiring.
            Assert.True(target.Unlocked);
            Assert.Equal(target.TepExpireDate, target.ExpireDate);
            Assert.True(target.Expiring);

            target.EnableGtes(WriteFile("new.sig", "4102444800\n"));
            // The later GTES date replaces the TEP one as ExpireDate, and Expiring turns false.
            Assert.Equal(target.GtesExpireDate, target.ExpireDate);
            Assert.False(target.Expiring);
            // Only Expiring is expected to raise PropertyChanged, once on each flip, even though
            // Locked also changed.
            Assert.Equal(new[] { "Expiring", "Expiring" }, changes);
        }
    }
}
