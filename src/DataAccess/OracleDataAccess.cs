/*
 * Runs SQL for both kinds of connection over one Oracle client connection, which opens on the
 * first command. Every command goes through Command, which calls Connect. On a transactional
 * instance, Connect begins a transaction whenever none is open, so work done after Commit or
 * Rollback lands in a new transaction. Close drops any open transaction before it closes the
 * connection.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// Both kinds of connection over the Oracle client; only a transactional one begins transactions.
    /// </summary>
    internal sealed class OracleDataAccess : IDBConnection, IDBTransaction
    {
        private readonly OracleConnection connection;
        private readonly bool transactional;
        /// <summary>
        /// This is null outside a transaction. Commit, Rollback and Close set it back to null, so
        /// the next command begins a new transaction.
        /// </summary>
        private OracleTransaction transaction;

        public OracleDataAccess(string connectionString, bool transactional)
        {
            connection = new OracleConnection(connectionString);
            this.transactional = transactional;
        }

        public ConnectionState ConnState => connection.State;

        /// <summary>False: commands wait without a time limit.</summary>
        public bool IsCommandTimeout { get; set; } = true;

        public void Open()
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }

        public void Close()
        {
            transaction?.Dispose();
            // It is cleared before closing so that a reopened connection cannot reuse a finished
            // transaction.
            transaction = null;
            connection.Close();
        }

        public void Connect()
        {
            Open();
            if (transactional && transaction == null)
            {
                transaction = connection.BeginTransaction();
            }
        }

        public void Disconnect() => Close();

        /// <summary>
        /// With no open transaction, as on a plain connection, Commit does nothing.
        /// </summary>
        public void Commit()
        {
            transaction?.Commit();
            transaction = null;
        }

        public void Rollback()
        {
            transaction?.Rollback();
            transaction = null;
        }

        public int ExecuteNonQuery(string sql, IDataParameter[] parameters) => Command(sql, parameters).ExecuteNonQuery();

        public string GetSqlResultToStr(string sql) => GetSqlResultToStr(sql, null);

        public string GetSqlResultToStr(string sql, IDataParameter[] parameters) => Convert.ToString(Command(sql, parameters).ExecuteScalar());

        public DataSet GetSqlResultToDs(string sql, IDataParameter[] parameters)
        {
            DataSet dataSet = new DataSet();
            new OracleDataAdapter(Command(sql, parameters)).Fill(dataSet);
            return dataSet;
        }

        public DataTable GetSqlResultToDt(string sql, IDataParameter[] parameters)
        {
            DataTable dataTable = new DataTable();
            new OracleDataAdapter(Command(sql, parameters)).Fill(dataTable);
            return dataTable;
        }

        private OracleCommand Command(string sql, IDataParameter[] parameters)
        {
            Connect();
            OracleCommand command = new OracleCommand(sql, connection) { Transaction = transaction };
            // When IsCommandTimeout is true, the provider's default timeout is left in place; only
            // false sets 0, which means no limit.
            if (!IsCommandTimeout)
            {
                command.CommandTimeout = 0;
            }
            if (parameters != null)
            {
                // The parameters are added as given, and a null array stands for a query without
                // placeholders.
                command.Parameters.AddRange(parameters);
            }
            return command;
        }
    }
}
