/*
 * Exercises the update-service layer against a local Python HTTP server and the settings store
 * against a temporary XML file. Each test runs in a fresh class instance, so the constructor
 * points every TextConst folder into a new GUID-named temp root, and Dispose kills the server and
 * deletes that root. Serve starts `python3 -m http.server` on a free loopback port and sets
 * Service.ServerAddress, which Service and CommonImp read. Tests that need to change the served
 * files copy the stub tree first with CopyDir and serve the copy. CreateFolderSYDALIX must run
 * before ConnectServer so the folders it writes into exist.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using SYDALIX.Common;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.EffectFile;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.JsonUti;
using Xunit;

namespace SYDALIX.Tests
{
    /// <summary>
    /// Service against the update-server stand-in (stubs/update-server served by python3 -m http.server),
    /// AppSettings and Settings.
    /// </summary>
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, so tests never share downloaded files or settings.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sydalix-svc-" + Guid.NewGuid().ToString("N"));
        private Process server;

        public CommonTests()
        {
            // TextConst values are static, so these assignments redirect every later Service and
            // CommonImp call into this test's root.
            TextConst.ResourcePath = root;
            TextConst.folderServer = Path.Combine(root, "Server");
            TextConst.FolderPatchEffect = Path.Combine(root, "PatchEffect");
            TextConst.folderPatchDump = Path.Combine(root, "PatchDump");
            TextConst.folderPatchPool = Path.Combine(root, "PatchPool");
            TextConst.folderPatchBackup = Path.Combine(root, "PatchPool", "Backup");
            TextConst.folderTemp = Path.Combine(root, "Temp");
            TextConst.folderDatabackupTemp = Path.Combine(root, "DatabackupTemp");
            TextConst.fldTmpPtcList = Path.Combine(root, "TmpPtcList");
            TextConst.fldTmpPtcPool = Path.Combine(root, "TmpPtcPool");
        }

        public void Dispose()
        {
            // The server only exists in tests that call Serve; the null check covers the rest.
            if (server != null && !server.HasExited) server.Kill();
            server?.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// CallerFilePath supplies this source file's compile-time path, so going up from
        /// tests/SYDALIX.Tests twice reaches the folder that holds stubs/update-server.
        /// </summary>
        private static string Stub([CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "update-server");

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the listener is stopped at once so
        /// the number can be handed to the server or used as a port nothing listens on.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Serves dir on a free 127.0.0.1 port and points the server address at it.</summary>
        private string Serve(string dir)
        {
            int port = FreePort();
            // Output and error are redirected so the server's request log does not reach the test
            // console.
            server = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port} --directory \"{dir}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The redirected streams are read asynchronously so the pipes keep draining while the
            // server logs each request.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Waits until the server accepts a TCP connection, polling every 100 ms for up to
            // about ten seconds, since the Python process needs time to bind.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); }
            }
            return Service.ServerAddress = $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Copies every file under `from` into `to`, keeping relative paths; the substring drops
        /// the source prefix plus one separator, so `from` must have no trailing separator.
        /// </summary>
        private static void CopyDir(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(f, dst);
            }
        }

        [Fact]
        public void ConnectServer_FetchesLibraryAndRecordsDownloads()
        {
            string served = Path.Combine(root, "served");
            CopyDir(Path.GetFullPath(Stub()), served);
            // Removing this file makes DELAY a listed type whose download fails, so the status
            // file must record it as false.
            File.Delete(Path.Combine(served, "DELAY", "DELAY.ZD2"));   // one type the server cannot deliver
            Serve(served);
            var service = new Service();

            service.CreateFolderSYDALIX();
            // CreateFolderSYDALIX must create the server, effect, dump, pool and temporary
            // patch-list folders.
            Assert.True(new[] { TextConst.folderServer, TextConst.FolderPatchEffect, TextConst.folderPatchDump, TextConst.folderPatchPool, TextConst.fldTmpPtcList }.All(Directory.Exists));
            Assert.True(service.ConnectServer());
            Assert.False(service.NoInternet);

            AllZDLObject library = new JsonUti().JsonToObject(Path.Combine(TextConst.folderServer, "AllZDL2.lst"));
            string[] types = library.Models.SelectMany(m => m.Effects).Select(e => e.Type).ToArray();
            Assert.Contains("COMP", types);
            // Download.lst maps each effect type to whether it was fetched; the lookup of a type
            // not in the library must also give false.
            var status = JsonUti.JsonToObject<DownloadStatus>(Path.Combine(TextConst.folderServer, "Download.lst"));
            Assert.False(status["DELAY"]);
            Assert.False(status["NOSUCHTYPE"]);
            foreach (string type in types.Where(t => t != "DELAY"))
            {
                Assert.True(status[type]);
                // Each delivered type gets its own folder holding exactly one .ZD2, which must
                // match the served bytes and parse with a nonzero type and a DATA chunk.
                string file = Directory.GetFiles(Path.Combine(TextConst.folderServer, type), "*.ZD2").Single();
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, type, type + ".ZD2")), File.ReadAllBytes(file));
                var hash = new Hashtable();
                ZDLFck zdl = new SYDALIX.Core.EffectFile.Effect().ParserEffectFile(file, ref hash);
                Assert.NotEqual(0u, zdl.Type);
                Assert.Equal("DATA", new string(zdl.DataCk.DllChunkHdr.CkID));
            }
        }

        [Fact]
        public void ConnectServer_ClosedPort_NoInternetOnlyWithoutLibrary()
        {
            // Nothing listens on a freshly freed port, so the connection is refused.
            Service.ServerAddress = $"http://127.0.0.1:{FreePort()}/";
            var service = new Service();
            service.CreateFolderSYDALIX();
            Assert.False(service.ConnectServer());
            Assert.True(service.NoInternet);

            // With a local library present, ConnectServer still reports failure but NoInternet
            // stays false.
            File.WriteAllText(Path.Combine(TextConst.folderServer, "AllZDL2.lst"), "{\"Models\":[]}");
            Assert.False(service.ConnectServer());
            Assert.False(service.NoInternet);
        }

        [Fact]
        public void CheckConnectToServer_AnswersReachability()
        {
            string address = Serve(Path.GetFullPath(Stub()));
#pragma warning disable 612
            // 612 is the obsolete-member warning raised by CheckConnectToServer. The check must be
            // true for a served file and false for a closed port given the extra argument 2.
            Assert.True(new Service().CheckConnectToServer(address + "AllZDL2.lst"));
            Assert.False(new Service().CheckConnectToServer($"http://127.0.0.1:{FreePort()}/AllZDL2.lst", 2));
#pragma warning restore 612
        }

        [Fact]
        public void UpdateChecks_ReadWhatTheServerHolds()
        {
            string served = Path.Combine(root, "served");
            CopyDir(Path.GetFullPath(Stub()), served);
            // The served version is set one patch level above the configured 1.0.0, so
            // CheckAppVersion must report an update.
            File.WriteAllText(Path.Combine(served, "AppVersion.txt"), "1.0.1"); // App.config: appVersion 1.0.0
            Serve(served);
            Directory.CreateDirectory(TextConst.folderServer);
            File.Copy(Path.Combine(served, "AllZDL2.lst"), Path.Combine(TextConst.folderServer, "AllZDL2.lst"));
            var prop = DeviceProperty.Instance();
            // GetIconDevice finds the icon under Device/ by this id written as 0x plus eight hex
            // digits, and stores it under TextConst.Icon.
            prop.ComDeviceIDFull = 0x006E0000;
            prop.ComVersion = "1.00";
            var imp = new CommonImp();

            imp.GetIconDevice();
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, "Device", "0x006E0000.png")), File.ReadAllBytes(Path.Combine(TextConst.folderServer, TextConst.Icon)));
            Assert.True(imp.CheckAppVersion());
            Assert.True(imp.CheckDeviceVersion(0x006E0000)); // Firmware/0x006E0000.txt: 1.10
            // Once the device reports the served firmware version, no update is reported.
            prop.ComVersion = "1.10";
            Assert.False(imp.CheckDeviceVersion(0x006E0000));
        }

        [Fact]
        public void AppSettings_DefaultsFromConfigKeys_SavesReloadsAndFallsBack()
        {
            // App.config: notitfyVersionUpPCAPP true, notifyVersionUpDevice false.
            Directory.CreateDirectory(root);
            // A missing file yields defaults taken from the App.config keys.
            string path = Path.Combine(root, "settings.xml");
            var settings = new AppSettings(path);
            Assert.True(settings.Settings.NotifyVersionUpPCAPP);
            Assert.False(settings.Settings.NotifyVersionUpDevice);

            settings.Settings.NotifyVersionUpPCAPP = false;
            settings.Settings.NotifyVersionUpDevice = true;
            settings.Save();
            var reloaded = new AppSettings(path).Settings;
            Assert.False(reloaded.NotifyVersionUpPCAPP);
            Assert.True(reloaded.NotifyVersionUpDevice);

            // Truncated XML cannot be parsed, so the settings must fall back to the configured
            // defaults.
            File.WriteAllText(path, "<Settings><NotifyVersionUp");
            Assert.True(new AppSettings(path).Settings.NotifyVersionUpPCAPP);
        }
    }
}
