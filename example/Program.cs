/*
 * Checks whether the database is installed on the given server instance, attaches it from the
 * install folder only when it is missing, then changes the sa password.
 */
using System;
using System.Data.SqlClient;
using ServerLib;

namespace Example
{
    // An installer's part: Example SERVER INSTANCE INSTALL_DIR NEW_PASSWORD
    public static class Program
    {
        public static void Main(string[] args)
        {
            string connectionString = SqlScripts.GetConnectionString(args[0], args[1]);

            bool installed = SqlScripts.IsDatabaseInstalled(connectionString);
            Console.WriteLine("Database installed: " + installed);
            if (!installed)
                SqlScripts.AttachDepositWizDatabase(connectionString, args[2]);

            // The old password passed here is the one GetConnectionString built into the
            // connection string.
            SqlScripts.ChangeSAPassword(connectionString, new SqlConnectionStringBuilder(connectionString).Password, args[3]);
            Console.WriteLine("sa password changed.");
        }
    }
}
