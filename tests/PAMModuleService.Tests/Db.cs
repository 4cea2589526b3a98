/*
 * Gives each test an emptied database and direct PostgreSQL access through Npgsql, which bypasses
 * the Oracle wrappers so the tests' SQL runs as written. All tests share that database, so the
 * assembly attribute runs them one at a time.
 */
using System.Data;
using Brisalin.LANLEVO.PRD.Basics.DataAccess;
using Brisalin.LANLEVO.PRD.Service.DataModels;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PAMModuleService.Tests
{
    /// <summary>
    /// The tests' own access to the database: empties it before each test and makes rows.
    /// </summary>
    public abstract class DbTest
    {
        protected static readonly SUserInfo User = new SUserInfo { AccountID = "1", UserID = 7 };

        protected DbTest()
        {
            // Truncates every public table except the audit status names and the system dates,
            // restarting identities. The dates are set back to 2000-01-01 instead, and setval with
            // false makes the sequence's next value 1.
            Exec(@"do $$ declare t text; begin
                     for t in select tablename from pg_tables where schemaname = 'public'
                              and tablename not in ('tp_sys_auditstatus', 'tp_mst_systemdate') loop
                       execute 'truncate ' || t || ' restart identity';
                     end loop;
                   end $$;
                   update TP_MST_SystemDate set DateValue = '2000-01-01' where SystemDateType = 2;
                   update TP_MST_SystemDate set DateValue = '2000-01-01 23:59:59' where SystemDateType = 5;
                   select setval('seq_pad_adminexa_id', 1, false);");
        }

        protected static void Exec(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(DataManager.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        protected static DataTable Query(string sql)
        {
            DataTable table = new DataTable();
            new NpgsqlDataAdapter(sql, DataManager.ConnectionString).Fill(table);
            return table;
        }

        /// <summary>
        /// This throws if the query returns no rows.
        /// </summary>
        protected static object Scalar(string sql) => Query(sql).Rows[0][0];
    }
}
