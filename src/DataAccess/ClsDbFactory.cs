/*
 * Hands out Oracle-backed data access for a connection string, either a plain connection for
 * queries or one that runs its commands in a transaction. DataManager holds the default string.
 */
using System;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    public enum DataBaseType
    {
        Oracle
    }

    public static class DataManager
    {
        /// <summary>
        /// The database the calls use; read from PAM_CONNECTION_STRING until a caller sets it.
        /// </summary>
        public static string ConnectionString { get; set; } = Environment.GetEnvironmentVariable("PAM_CONNECTION_STRING");
    }

    public static class ClsDbFactory
    {
        public static IDBConnection CreateDBConnection(DataBaseType dataBaseType, string connectionString)
        {
            return new OracleDataAccess(connectionString, false);
        }

        public static IDBTransaction CreateDBTransaction(DataBaseType dataBaseType, string connectionString)
        {
            // This is the same class as the plain connection; only the true flag lets Connect
            // begin a transaction.
            return new OracleDataAccess(connectionString, true);
        }
    }
}
