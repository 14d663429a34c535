using System;
using System.IO;
using Xunit;

namespace SQLServer2MongoDb.Tests
{
    /// <summary>
    /// Points %APPDATA% at a temporary folder before any setting is loaded, so the settings files
    /// the tests write never touch the user's own.
    /// </summary>
    public class AppDataFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "sql2mongo-tests-" + Guid.NewGuid().ToString("N"));

        public AppDataFixture()
        {
            Directory.CreateDirectory(Folder);
            // Linux reads environment names case-sensitively; the program asks for %appdata%.
            Environment.SetEnvironmentVariable("APPDATA", Folder);
            Environment.SetEnvironmentVariable("appdata", Folder);
        }

        public string SettingsFolder => Path.Combine(Folder, "SQL2Mongo");

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("AppData")]
    public class AppDataCollection : ICollectionFixture<AppDataFixture>
    {
    }
}
