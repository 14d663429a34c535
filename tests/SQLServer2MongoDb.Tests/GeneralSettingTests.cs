using System.IO;
using Newtonsoft.Json.Linq;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    [Collection("AppData")]
    public class GeneralSettingTests
    {
        private readonly AppDataFixture _appData;

        public GeneralSettingTests(AppDataFixture appData)
        {
            _appData = appData;
        }

        private string SettingsFile => Path.Combine(_appData.SettingsFolder, "general.release.conf");

        [Fact]
        public void OldFlatFieldsBecomeTheDefaultServerEntries()
        {
            Directory.CreateDirectory(_appData.SettingsFolder);
            File.WriteAllText(SettingsFile, "{\"SQLServerName\":\"db1\",\"SQLDatabaseName\":\"sales\",\"SQLUserName\":\"sa\",\"EnableAccount\":true," +
                "\"OracleServerAddress\":\"ora1\",\"OracleServiceName\":\"XE\",\"OracleUserName\":\"scott\"}");

            var setting = new GeneralSetting();

            var sql = Assert.Single(setting.SettingData.SqlServers);
            Assert.Equal("Default", sql.SqlServerConnectionName);
            Assert.Equal("db1", sql.SQLServerName);
            Assert.Equal("sales", sql.SQLDatabaseName);
            Assert.True(sql.EnableAccount);
            var oracle = Assert.Single(setting.SettingData.OracleServers);
            Assert.Equal("Default", oracle.OracleServerConnectionName);
            Assert.Equal("ora1", oracle.OracleServerAddress);
            Assert.Equal("XE", oracle.OracleServiceName);

            // Lists written as null get the same entries.
            File.WriteAllText(SettingsFile, "{\"SQLServerName\":\"db1\",\"SqlServers\":null,\"OracleServerAddress\":\"ora1\",\"OracleServers\":null}");
            setting = new GeneralSetting();
            Assert.Equal("db1", Assert.Single(setting.SettingData.SqlServers).SQLServerName);
            Assert.Equal("ora1", Assert.Single(setting.SettingData.OracleServers).OracleServerAddress);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            Directory.CreateDirectory(_appData.SettingsFolder);
            File.Delete(SettingsFile);
            var setting = new GeneralSetting();
            setting.SettingData.MongoDbBinPath = "/opt/mongo/bin";
            setting.SettingData.RunApiServer = true;
            setting.SettingData.ApiServerPort = 8123;
            setting.SettingData.SqlServers[0].SQLServerName = "db2";
            setting.Save();

            Assert.Equal(8123, (int)JObject.Parse(File.ReadAllText(SettingsFile))["ApiServerPort"]);
            var loaded = new GeneralSetting().SettingData;
            Assert.Equal("/opt/mongo/bin", loaded.MongoDbBinPath);
            Assert.True(loaded.RunApiServer);
            Assert.Equal("db2", Assert.Single(loaded.SqlServers).SQLServerName);
        }

        [Fact]
        public void AnUnreadableFileGivesDefaultSettings()
        {
            Directory.CreateDirectory(_appData.SettingsFolder);
            File.WriteAllText(SettingsFile, "{ not json");

            var setting = new GeneralSetting();

            Assert.Equal("Default", Assert.Single(setting.SettingData.SqlServers).SqlServerConnectionName);
            Assert.False(setting.SettingData.RunApiServer);
        }

        [Fact]
        public void TheSettingsDialogKeepsTheDefaultConnectionNames()
        {
            Directory.CreateDirectory(_appData.SettingsFolder);
            File.Delete(SettingsFile);
            GeneralSetting.Instance.SettingData = new GeneralSetting().SettingData;

            var dialog = new SettingViewModel { OnCloseClick = () => { } };
            Assert.Equal("Default", dialog.Setting.SqlServerConnectionName);
            Assert.Equal("Default", dialog.Setting.OracleServerConnectionName);
            dialog.OnSave.Execute(null);

            var reopened = new SettingViewModel();
            Assert.Equal("Default", Assert.Single(reopened.SqlServerNameList));
            Assert.Equal("Default", Assert.Single(reopened.OracleServerNameList));
        }
    }
}
