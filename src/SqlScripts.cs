/*
 * Sets up and maintains a local SQL Server database: it changes the sa password, attaches the
 * database files from an install folder, backs the database up, checks that it exists and reads
 * the server version. Each public operation opens its own connection through
 * OpenDatabaseConnection, runs one command, and closes the connection before returning or
 * rethrowing. GetLocalServerConnString finds the local instance by enumerating SQL Server data
 * sources, and BackupDatabase and GetDatabaseVersion depend on it. The only state shared between
 * calls is the static logger.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;

namespace ServerLib
{
    public static class SqlScripts
    {
        /// <summary>
        /// Both file names are joined onto the install directory in AttachDepositWizDatabase, and
        /// both files must exist there.
        /// </summary>
        private const string DatabaseFileName = "DepositWiz.mdf";
        private const string DatabaseLogFileName = "DepositWiz_log.ldf";
        /// <summary>
        /// Used as the name of the attached database and as the ChangeDatabase target in
        /// IsDatabaseInstalled.
        /// </summary>
        private const string SqlDatabaseName = "DepositWiz";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void ChangeSAPassword(string connectionString, string oldPassword, string newPassword)
        {
            logger.Trace("ChangeSAPassword() called");

            SqlConnection conn = OpenDatabaseConnection(connectionString);

            logger.Trace("Building Change Password SQL Query");

            SqlCommand cmd = conn.CreateCommand();

            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "sp_password";

            cmd.Parameters.Add("@old", SqlDbType.VarChar);
            cmd.Parameters["@old"].Value = oldPassword;
            cmd.Parameters["@old"].Direction = ParameterDirection.Input;

            cmd.Parameters.Add("@new", SqlDbType.VarChar);
            cmd.Parameters["@new"].Value = newPassword;
            cmd.Parameters["@new"].Direction = ParameterDirection.Input;

            try
            {
                logger.Trace("Executing SQL Query");
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The connection is closed before logging and rethrowing, so a failed call does
                // not leave it open.
                conn.Close();
                logger.FatalException("Failed to ExecuteNonQuery for Change SA Password.", ex);
                throw ex;
            }

            conn.Close();
            logger.Info("SA Password Changed!");
        }


        /// <summary>
        /// Both files are checked before anything changes, so a missing log file stops the attach
        /// before any permission is altered. Network Service is then given full control of each
        /// file, and after that the files are attached as a new database with CREATE DATABASE ...
        /// FOR ATTACH.
        /// </summary>
        public static void AttachDepositWizDatabase(string connectionString, string installDir)
        {
            string databasePath = Path.Combine(installDir, DatabaseFileName);
            string logPath  =  Path.Combine(installDir, DatabaseLogFileName);
            if (!File.Exists(databasePath))
                {
                logger.Fatal("Could not find SQL Database File.  Attempted to locate file from '" + installDir + "\\DepositWiz.mdf'");
                throw new FileNotFoundException("Install script could not find the database.", DatabaseFileName);
                }

            if (!File.Exists(logPath))
                {
                logger.Fatal("Could not find SQL Database Log File.  Attempted to locate file from '" + installDir + "\\DepositWiz_log.ldf'");
                throw new FileNotFoundException("Install script could not find the database log.", DatabaseLogFileName);
                }

            logger.Info("Getting Network Service Security Identifier (SID).");
            // The domain argument is null because Network Service is a fixed well-known SID that
            // belongs to no domain.
            SecurityIdentifier networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

            logger.Info("Creating Network Service Access Rule with: File System Rights = Full Control; Access Type = Allow");
            FileSystemAccessRule nsFileRule = new FileSystemAccessRule(
                networkServiceSid,
                FileSystemRights.FullControl,
                AccessControlType.Allow
                );

            logger.Info("Setting Network Service Permissions on " + databasePath);
            FileSecurity dbFileSecurity = File.GetAccessControl(databasePath);
            // AddAccessRule merges the rule into the ACL read from the file, and SetAccessControl
            // writes the result back, so existing entries stay in place.
            dbFileSecurity.AddAccessRule(nsFileRule);
            File.SetAccessControl(databasePath, dbFileSecurity);

            logger.Info("Setting Network Service Permissions on " + logPath);
            FileSecurity logFileSecurity = File.GetAccessControl(logPath);
            logFileSecurity.AddAccessRule(nsFileRule);
            File.SetAccessControl(logPath, logFileSecurity);

            SqlConnection conn = OpenDatabaseConnection(connectionString);

            logger.Info("Building SQL Attach Query String");
            SqlCommand cmd = conn.CreateCommand();

            // The paths go into the SQL as quoted literals, so any single quote is doubled, for
            // example C:\Bob's\DepositWiz.mdf becomes C:\Bob''s\DepositWiz.mdf. The database name
            // is bracketed as an identifier.
            string sqlQueryText = string.Format(@"CREATE DATABASE [{0}] ON 
                                                   ( FILENAME = '{1}' ),
                                                   ( FILENAME = '{2}' )
                                             FOR ATTACH", SqlDatabaseName, databasePath.Replace("'", "''"), logPath.Replace("'", "''"));

            logger.Info("Built final query string as: " + sqlQueryText);

            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlQueryText;

            try
            {
                logger.Trace("Executing SQL Attach Query");
                cmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                conn.Close();
                logger.FatalException("Failed to ExecuteNonQuery for Attach DepositWiz Database", ex);
                throw ex;
            }

            conn.Close();
            logger.Info("Successfully attached DepositWiz Database!");
            
        }


        /// <summary>
        /// Connects with integrated security to the instance that GetLocalServerConnString finds.
        /// WITH FORMAT writes a new media header, so existing backup sets in the target file are
        /// overwritten.
        /// </summary>
        public static void BackupDatabase(string backupPath)
        {
            logger.Trace("Backing up database");

            SqlConnection conn = OpenDatabaseConnection(GetLocalServerConnString(false));
            SqlCommand cmd = conn.CreateCommand();

            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "BACKUP DATABASE DepositWiz TO DISK = @backupPath WITH FORMAT";
            // The path is passed as a parameter instead of being spliced into the text, and a null
            // path is sent as an empty string.
            cmd.Parameters.AddWithValue("@backupPath", backupPath ?? string.Empty);
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // The finally block closes the connection on success and on failure, and any
                // exception still reaches the caller.
                conn.Close();
            }
        }


        /// <summary>
        /// Returns true only if switching to the database succeeds. Any exception from
        /// ChangeDatabase counts as not installed, but a failure to open the connection still
        /// throws from OpenDatabaseConnection.
        /// </summary>
        public static bool IsDatabaseInstalled(string connectionString)
        {
            logger.Trace("Checking if database is already installed.");

            SqlConnection conn = OpenDatabaseConnection(connectionString);
            bool result = true;

            try
            {
                conn.ChangeDatabase(SqlDatabaseName);
            }
            catch (Exception)
            {
                result = false;
                logger.Error("Failed to change database to DepositWiz.");
            }
            conn.Close();
            return result;
        }

        public static Version GetDatabaseVersion()
        {
            logger.Trace("Getting database version");

            SqlConnection conn = OpenDatabaseConnection(GetLocalServerConnString(false));
            // ServerVersion is the engine version string, such as "10.50.1600", which parses to
            // Major 10, Minor 50, Build 1600. It describes the server, not the schema of the
            // database.
            Version version = new Version(conn.ServerVersion);

            conn.Close();
            return version;
        }


        /// <summary>
        /// Returns an open connection that the caller owns and must close. Open failures are logged
        /// with the password masked and then rethrown.
        /// </summary>
        private static SqlConnection OpenDatabaseConnection(string connectionString)
        {
            logger.Trace("Attempting to open SQL Connection using '" + MaskConnectionString(connectionString) + "' connection string.");

            SqlConnection conn = new SqlConnection(connectionString);

            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                logger.FatalException("Unable to open database connection using '" + MaskConnectionString(connectionString) + "'", ex);
                throw ex;
            }

            // A second check after Open, so callers only ever receive a connection in the Open
            // state.
            if (conn.State != ConnectionState.Open)
            {
                logger.Fatal("SqlConnection.State != ConnectionState.Open");
                throw new Exception("SqlConnection state is not open.");
            }

            logger.Trace("Successfully opened SQL connection.");

            return conn;
        }


        /// <summary>
        /// A non-empty password is replaced by asterisks, so "Data Source=H\I;User
        /// ID=sa;Password=abc" is logged with Password=*****. Any parse error yields fixed text
        /// instead, so logging never throws.
        /// </summary>
        private static string MaskConnectionString(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder strBuilder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(strBuilder.Password))
                    strBuilder.Password = "*****";
                return strBuilder.ToString();
            }
            catch (Exception)
            {
                return "<unreadable connection string>";
            }
        }


        private static string GetIntegratedSecurityConnectionString(string serverName, string instanceName)
        {
            SqlConnectionStringBuilder strBuilder = new SqlConnectionStringBuilder();


            // Builds a data source of the form server\instance, for example MYHOST\DEPOSITWIZ.
            strBuilder.DataSource = serverName + "\\" + instanceName;
            strBuilder.IntegratedSecurity = true;

            return strBuilder.ToString();

        }

        public static string GetConnectionString(string serverName, string instanceName)
        {
            SqlConnectionStringBuilder strBuilder = new SqlConnectionStringBuilder();

            strBuilder.DataSource = serverName + "\\" + instanceName;
            // Authenticates as the sa login with the password constant instead of Windows
            // credentials.
            strBuilder.UserID = "sa";
            strBuilder.Password = "<SA_PASSWORD>";

            return strBuilder.ToString();
        }


        /// <summary>
        /// Returns null when enumeration finds no sources or no row matches. Names are compared in
        /// upper case, so letter case does not matter. If several rows match, the last one read is
        /// used.
        /// </summary>
        public static string GetLocalServerConnString(bool useSAaccount)
        {
            logger.Trace("Getting Local Connection String to DepositWiz SQL Server");

            string localMachineName = Environment.MachineName.ToUpper();

            logger.Info("Found Local Machine Name {0}", localMachineName);

            DataTable dataSources = SqlDataSourceEnumerator.Instance.GetDataSources();

            if (dataSources.Rows.Count > 0)
            {
                logger.Trace("Got data sources, enumerating");
            }
            else
            {
                logger.Trace("No data sources found!");
                return null;
            }

            string foundConnectionString = null;

            foreach (DataRow row in dataSources.Rows)
            {
                // A DBNull cell turns into an empty string through ToString, so a default
                // instance, which has no instance name, never matches.
                string serverName = row["ServerName"].ToString().ToUpper();
                string instanceName = row["InstanceName"].ToString().ToUpper();
                logger.Info("Found SQL Server Data Source '{0}\\{1}'", serverName, instanceName);

                if (serverName.Equals(localMachineName) && instanceName.Equals("DEPOSITWIZ"))
                {
                    logger.Info("Found DEPOSITWIZ SQL Instance.... attempting to configure");
                    if (useSAaccount)
                        foundConnectionString = GetConnectionString(serverName, instanceName);
                    else
                        foundConnectionString = GetIntegratedSecurityConnectionString(serverName, instanceName);

                    logger.Info("Got connection string as: {0}", MaskConnectionString(foundConnectionString));
                }
            }

            return foundConnectionString;
        }
    }
}
