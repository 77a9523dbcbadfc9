using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Kingdee.Beldelix.Tests
{
    /// <summary>The programs' jobs, run through the start script and the stand-ins on fresh installs.</summary>
    public class JobTests
    {
        static readonly DateTime Now = DateTime.Now;

        static void AssertRecent(string time)
        {
            DateTime value = DateTime.ParseExact(time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(value, DateTime.Now.AddMinutes(-10), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramsWithoutArgumentsReturnMinusOne()
        {
            var site = new Installation();
            Assert.Equal(-1, site.Run("001"));
            Assert.Equal(-1, site.Run("002"));
        }

        [Fact]
        public void Part001ClientInstallsStoredPatchesPrerequisiteFirst()
        {
            var site = new Installation();
            site.SetConfig("ServicePack", "SP1");
            site.SetConfig("CurrentClientVersion", "2020-01-01 00:00:00");
            site.AddRow("PT100001", "SP1", 0, Installation.PatchZip("PT100001"), new DateTime(2019, 6, 1, 10, 0, 0));
            site.AddRow("PT100002", "SP1", 0, Installation.PatchZip("PT100002", "PT100001"), Now.AddMinutes(-2));
            site.AddRow("PT100003", "SP2", 0, Installation.PatchZip("PT100003"), Now.AddMinutes(-1));
            site.AddRow("PT100004", "SP1", 0, Installation.PatchZip("PT100004", "PT100001"), Now.AddSeconds(-30));
            // An installer may write the end marker after a time stamp.
            site.AddHistory("2019-06-01 10:00:00 End installation PT100000");

            Assert.Equal(0, site.Run("001", "-c", "client", "-p", Installation.AccountDb));
            Assert.Equal(new[] { "2019-06-01 10:00:00 End installation PT100000", "End installation PT100001", "End installation PT100002", "End installation PT100004" }, site.History());
            Assert.Equal("PT100004", site.Config("CurrentServerVersion"));
            Assert.Contains("[PT100002]", File.ReadAllText(Path.Combine(site.Patches, "PT100002", "Patch.ini")));
            AssertRecent(site.Config("CurrentClientVersion"));

            string settings = File.ReadAllText(Path.Combine(site.InstallPath, "Utility", "AutoUpdateConfig.xml"));
            Assert.Equal(0, site.Run("001", "-c", "client", "-p", Installation.AccountDb));
            Assert.Equal(settings, File.ReadAllText(Path.Combine(site.InstallPath, "Utility", "AutoUpdateConfig.xml")));
            Assert.Equal(4, site.History().Length);
        }

        [Fact]
        public void Part001ServerInstallsTheListedPatchesNewerThanItsVersion()
        {
            var site = new Installation();
            site.SetConfig("CurrentServerVersion", "PT200002");
            site.AddUpdate("kingdee.app.getvers", "PT200001", Installation.PatchZip("PT200001"), Now.AddHours(-3));
            site.AddUpdate("kingdee.app.getvers", "PT200003", Installation.PatchZip("PT200003"), Now.AddHours(-2));
            site.AddUpdate("kingdee.app.getvers", "PT200004", Installation.PatchZip("PT200004"), Now.AddHours(-1));

            Assert.Equal(0, site.Run("001", "-c", "server", "-p", Installation.AccountDb));
            Assert.Equal(new[] { "End installation PT200003", "End installation PT200004" }, site.History());
            Assert.Equal("PT200004", site.Config("CurrentServerVersion"));
            AssertRecent(site.Config("CurrentClientVersion"));
        }

        [Fact]
        public void Part002ClientTakesTheNewestUpdaterUpdateThenStartsPart001()
        {
            var site = new Installation();
            site.SetConfig("ServicePack", "SP1");
            site.SetConfig("CurrentClientVersion", "2020-01-01 00:00:00");
            site.AddRow("1.0.0", "SP1", 1, Installation.Zip("Updater-1.0.0.txt", "old"), new DateTime(2019, 6, 1));
            site.AddRow("1.0.1", "SP1", 1, Installation.Zip("Updater-1.0.1.txt", "new"), new DateTime(2021, 6, 1));

            Assert.Equal(1, site.Run("002", "-c", "client", "-p", Installation.AccountDb));
            Assert.Equal("new", File.ReadAllText(Path.Combine(site.InstallPath, "Updater-1.0.1.txt")));
            Assert.False(File.Exists(Path.Combine(site.InstallPath, "Updater-1.0.0.txt")));
            Assert.Equal("1.0.1", site.Config("CheckVersion"));
            string log = Path.Combine(site.InstallPath, "Kingdee.Beldelix.AutomaticUpdates.MainForm.exe.log");
            for (int i = 0; i < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("MainForm： client")); i++) Thread.Sleep(200);
            Assert.Contains("MainForm： client", File.ReadAllText(log));

            var upToDate = new Installation();
            upToDate.SetConfig("ServicePack", "SP1");
            upToDate.SetConfig("CurrentClientVersion", "2022-01-01 00:00:00");
            upToDate.AddRow("1.0.1", "SP1", 1, Installation.Zip("Updater-1.0.1.txt", "new"), new DateTime(2021, 6, 1));
            Assert.Equal(0, upToDate.Run("002", "-c", "client", "-p", Installation.AccountDb));
            Assert.False(File.Exists(Path.Combine(upToDate.InstallPath, "Updater-1.0.1.txt")));
            Assert.Equal("1.0.0", upToDate.Config("CheckVersion"));
        }

        [Fact]
        public void Part002ServerTakesTheUpdaterUpdateFromTheServiceAndStoresIt()
        {
            var site = new Installation();
            // A package that does not unpack is neither installed nor stored.
            site.AddUpdate("kingdee.app.getappupver", "1.0.2", Encoding.UTF8.GetBytes("not a zip"), Now.AddHours(-1));
            Assert.Equal(0, site.Run("002", "-c", "server", "-p", Installation.AccountDb));
            Assert.Equal("1.0.0", site.Config("CheckVersion"));
            Assert.Empty(site.Rows());

            byte[] zip = Installation.Zip("Updater-1.0.2.txt", "from the service");
            site.AddUpdate("kingdee.app.getappupver", "1.0.2", zip, Now.AddHours(-1));

            Assert.Equal(1, site.Run("002", "-c", "server", "-p", Installation.AccountDb));
            Assert.Equal("from the service", File.ReadAllText(Path.Combine(site.InstallPath, "Updater-1.0.2.txt")));
            Assert.Equal("1.0.2", site.Config("CheckVersion"));
            var files = new Dictionary<string, byte[]>();
            Assert.Equal(new[] { "1.0.2|1.0.2|1" }, site.Rows(files));
            Assert.Equal(zip, files["1.0.2"]);
        }

        [Fact]
        public void Part003InstallsItsPatchOnlyForItsServicePack()
        {
            var site = new Installation();
            site.BuildPackage("PT300001");
            site.SetConfig("ServicePack", "SP2");
            Assert.Equal(0, site.Run("003"));
            Assert.Empty(site.History());
            Assert.Equal("", site.Config("CurrentServerVersion"));

            site.SetConfig("ServicePack", "SP1");
            site.AddHistory("2019-06-01 10:00:00 End installation PT300000");
            Assert.Equal(0, site.Run("003"));
            Assert.Equal(new[] { "2019-06-01 10:00:00 End installation PT300000", "End installation PT300001" }, site.History());
            Assert.Equal("PT300001", site.Config("CurrentServerVersion"));
            AssertRecent(site.Config("CurrentClientVersion"));
            Assert.Empty(site.Rows());
        }

        [Fact]
        public void Part003OnAServerStoresItsSelfUpdateForTheClients()
        {
            var server = Server();
            server.BuildPackage("PT300002", "1.0.3");

            Assert.Equal(0, server.Run("003"));
            Assert.Equal(new[] { "End installation PT300002" }, server.History());
            Assert.Equal("self-update 1.0.3", File.ReadAllText(Path.Combine(server.InstallPath, "Updater-1.0.3.txt")));
            Assert.Equal("1.0.3", server.Config("CheckVersion"));
            Assert.Equal(new[] { "1.0.3|SP1|1", "PT300002|SP1|0" }, server.Rows());

            var client = new Installation(server.SqlData);
            client.SetConfig("ServicePack", "SP1");
            client.SetConfig("CurrentClientVersion", "2020-01-01 00:00:00");
            Assert.Equal(1, client.Run("002", "-c", "client", "-p", Installation.AccountDb));
            Assert.Equal("self-update 1.0.3", File.ReadAllText(Path.Combine(client.InstallPath, "Updater-1.0.3.txt")));

            var broken = Server();
            broken.BuildPackage("PT300003", "1.0.4");
            File.WriteAllText(Path.Combine(broken.Package, "1.0.4.zip"), "not a zip");
            Assert.Equal(0, broken.Run("003"));
            Assert.Equal("1.0.0", broken.Config("CheckVersion"));
            Assert.Equal(new[] { "PT300003|SP1|0" }, broken.Rows());
        }

        static Installation Server()
        {
            var server = new Installation();
            server.SetConfig("ServicePack", "SP1");
            Directory.CreateDirectory(Path.Combine(server.InstallPath, "KDSYSTEM", "KDCOM", "Reference"));
            File.WriteAllText(Path.Combine(server.InstallPath, "KDSYSTEM", "KDCOM", "KDActMGr.exe"), "");
            File.WriteAllText(Path.Combine(server.InstallPath, "KDSYSTEM", "KDCOM", "Reference", "KIS.AutoCheckOrders.Server.exe"), "");
            return server;
        }
    }
}
