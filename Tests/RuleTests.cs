using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.Beldelix.AutomaticUpdates.MainForm;
using Xunit;
using Part001 = Kingdee.Beldelix.AutomaticUpdates.Utility;
using Part002 = Kingdee.Beldelix.CheckAutoUpdate;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.Beldelix.Tests
{
    /// <summary>Rules the jobs rest on that need no host.</summary>
    public class RuleTests
    {
        const string AccountDb = "Data Source=.;Initial Catalog=AIS001;User ID=sa;Password=x;";

        [Fact]
        public void CommandLinesGiveMainItsPairs()
        {
            string[] args = { "-c", "client", "-l=2", "-v", "-p", "Data Source=.;Initial Catalog=AIS001", "extra" };
            var pairs001 = Part001.CommandLine.Parse(args);
            var pairs002 = Part002.CommandLine.Parse(args);
            foreach (var parsed in new[] { pairs001.ArgPairs, pairs002.ArgPairs })
            {
                Assert.Equal("client", parsed["c"]);
                Assert.Equal("2", parsed["l"]);
                Assert.Equal("true", parsed["v"]);
                Assert.Equal("Data Source=.;Initial Catalog=AIS001", parsed["p"]);
            }
            Assert.Equal(new[] { "extra" }, pairs001.Params);
            Assert.Empty(Part001.CommandLine.Parse(new string[0]).ArgPairs);
            Assert.Empty(Part002.CommandLine.Parse(new string[0]).ArgPairs);
        }

        [Fact]
        public void PatchFileServerConnectionStringSwapsOnlyTheCatalog()
        {
            string expected = "Data Source=.;Initial Catalog=PatchFileServer;User ID=sa;Password=x;";
            Assert.Equal(expected, new CheckCommon().GetPatchFileServerConnString(AccountDb));
            Assert.Equal(expected, new Part002.PatchDataBaseHandler().GetPatchFileServerConnString(AccountDb));
            Assert.Equal("Data Source=.;Integrated Security=True;", new CheckCommon().GetPatchFileServerConnString("Data Source=.;Integrated Security=True"));
        }

        [Fact]
        public void RequestsAreSignedOverSortedNonEmptyParameters()
        {
            var parameters = new Dictionary<string, string> { { "b", "2" }, { "a", "1" }, { "e", "" } };
            Assert.Equal("08A7D8D97B9242AF83CC1971AA352CBE", Part001.WebUtils.SignRequest(parameters, "s", false));
            Assert.Equal("08A7D8D97B9242AF83CC1971AA352CBE", Part002.WebUtils.SignRequest(parameters, "s", false));
            Assert.NotEqual("08A7D8D97B9242AF83CC1971AA352CBE", Part001.WebUtils.SignRequest(parameters, "s", true));
            var form = new Dictionary<string, string> { { "ver", "2020-01-01 10:00:00" }, { "mid", "" }, { "method", "a&b" } };
            Assert.Equal("ver=2020-01-01+10%3a00%3a00&method=a%26b", Part001.WebUtils.BuildQuery(form));
        }

        [Fact]
        public void RequestParametersFollowTheCommand()
        {
            var common = new CheckCommon(new Dictionary<string, string> { { "c", "server" } });
            IDictionary<string, string> server = common.LoadRequestParam("server", "");
            Assert.Equal(common.getCurrentServerVer(), server["ver"]);
            Assert.Equal(DateTime.Now.Hour == 3 ? "0" : "1", server["level"]);
            Assert.Equal("SOFTWAREISEMPTY", server["mid"]);
            IDictionary<string, string> client = common.LoadRequestParam("Client", "");
            Assert.Equal(common.getCurrentClientVer(), client["startVer"]);
            Assert.Equal("0", client["level"]);
            Assert.Equal("2", common.LoadRequestParam("client", "2")["level"]);
            Assert.Empty(common.LoadRequestParam("other", "2"));
            Assert.Null(new CheckCommon(new Dictionary<string, string> { { "c", "Server" } }).CheckVersion());
        }

        [Fact]
        public void SettingsAreReadAndWrittenInTheProgramsFolder()
        {
            // The programs' base folder ends with a separator; the test host's may not.
            string path = Part001.ConfigHandler.GetConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Utility", "AutoUpdateConfig.xml"), path, true);
            string saved = File.ReadAllText(path);
            try
            {
                Part001.ConfigHandler.ConfigSetValue("CurrentServerVersion", "PT9");
                Part002.ConfigHandler.ConfigSetValue("NewKey", "v1");
                Assert.Equal("PT9", Part002.ConfigHandler.ConfigGetValue("CurrentServerVersion"));
                Assert.Equal("v1", Part001.ConfigHandler.ConfigGetValue("NewKey"));
                Assert.Equal("", Part001.ConfigHandler.ConfigGetValue("Missing"));
                Assert.Equal("", Part001.ConfigHandler.ConfigGetValue("ServicePack", path + ".missing"));
            }
            finally
            {
                File.WriteAllText(path, saved);
            }
        }
    }
}
