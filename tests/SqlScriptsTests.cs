/*
 * Tests SqlScripts against the SqlServer stub: each test that needs a server starts one with the
 * sa password and the databases it wants, and disposes it at the end. Port 0 lets the listener
 * take a free port, which SqlClient learns from the stub's instance lookup answer. Connection
 * pools are cleared before each start, so no pooled connection from an earlier stub or an older
 * password carries over.
 */
using System.Data.SqlClient;
using System.IO;
using NLog;
using NLog.Targets;
using Stubs;
using Xunit;

namespace ServerLib.Tests
{
    public class SqlScriptsTests
    {
        private const string Password = "<SA_PASSWORD>";
        private static readonly string ConnectionString = SqlScripts.GetConnectionString("127.0.0.1", "DEPOSITWIZ");

        private static SqlServer StartServer(params string[] databases)
        {
            SqlConnection.ClearAllPools();
            return new SqlServer("DEPOSITWIZ", 0, Password, databases);
        }

        [Fact]
        public void AttachDepositWizDatabaseNamesTheMissingFile()
        {
            string installDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(installDir);
            try
            {
                // No server is started here, so both files must be checked before any connection
                // is made; the .mdf is checked first, and FileName holds the bare file name, not a
                // path.
                Assert.Equal("DepositWiz.mdf", Assert.Throws<FileNotFoundException>(() => SqlScripts.AttachDepositWizDatabase(ConnectionString, installDir)).FileName);
                File.WriteAllText(Path.Combine(installDir, "DepositWiz.mdf"), "");
                Assert.Equal("DepositWiz_log.ldf", Assert.Throws<FileNotFoundException>(() => SqlScripts.AttachDepositWizDatabase(ConnectionString, installDir)).FileName);
            }
            finally
            {
                Directory.Delete(installDir, true);
            }
        }

        [Fact]
        public void ChangeSAPasswordTakesTheNewPasswordOnlyWithTheRightOldOne()
        {
            using (StartServer())
            {
                Assert.Throws<SqlException>(() => SqlScripts.ChangeSAPassword(ConnectionString, "wrong", "other"));
                SqlScripts.ChangeSAPassword(ConnectionString, Password, "N3w pass");
                // Clearing the pools forces fresh logins, so the next two calls really test the
                // old and the new password.
                SqlConnection.ClearAllPools();
                Assert.Throws<SqlException>(() => SqlScripts.IsDatabaseInstalled(ConnectionString));
                SqlScripts.IsDatabaseInstalled(ConnectionString.Replace(Password, "N3w pass"));
            }
        }

        [Fact]
        public void IsDatabaseInstalledWhenTheServerHoldsTheDatabase()
        {
            using (StartServer("DepositWiz"))
                Assert.True(SqlScripts.IsDatabaseInstalled(ConnectionString));
            // Without DepositWiz the stub holds only master, so the lookup fails on the server
            // side and the result must be false rather than an exception.
            using (StartServer())
                Assert.False(SqlScripts.IsDatabaseInstalled(ConnectionString));
        }

        [Fact]
        public void TheLogMasksThePassword()
        {
            MemoryTarget log = new MemoryTarget { Layout = "${message}" };
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(log, LogLevel.Trace);
            using (StartServer())
                SqlScripts.IsDatabaseInstalled(ConnectionString);
            Assert.Contains(log.Logs, line => line.Contains("Password=*****"));
            Assert.DoesNotContain(log.Logs, line => line.Contains(Password));
        }
    }
}
