using System.Data;

namespace Brisalin.LANLEVO.PRD.Basics.DataAccess
{
    /// <summary>
    /// A connection for queries outside a transaction. A query opens it if it is closed.
    /// </summary>
    public interface IDBConnection
    {
        ConnectionState ConnState { get; }
        void Open();
        void Close();
        DataSet GetSqlResultToDs(string sql, IDataParameter[] parameters);
        DataTable GetSqlResultToDt(string sql, IDataParameter[] parameters);
    }

    /// <summary>
    /// A connection whose commands all run in one transaction, begun by Connect or by the first
    /// command after a Commit or Rollback. Disconnect without Commit discards the work.
    /// </summary>
    public interface IDBTransaction
    {
        ConnectionState ConnState { get; }
        bool IsCommandTimeout { get; set; }
        void Connect();
        void Disconnect();
        void Commit();
        void Rollback();
        int ExecuteNonQuery(string sql, IDataParameter[] parameters);
        DataSet GetSqlResultToDs(string sql, IDataParameter[] parameters);
        string GetSqlResultToStr(string sql);
        string GetSqlResultToStr(string sql, IDataParameter[] parameters);
    }
}
