// Stand-in for ODP.NET's OracleConnection, OracleTransaction, OracleCommand and OracleDataAdapter
// (Oracle.DataAccess.Client): thin wrappers over Npgsql's classes that run the code's Oracle SQL on
// PostgreSQL. Parameters bind by name (ODP.NET's BindByName); the few Oracle-only words that
// PostgreSQL cannot take as functions are rewritten here; the functions are in stubs/oracle.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection
    {
        internal readonly NpgsqlConnection Npgsql;

        public OracleConnection(string connectionString)
        {
            Npgsql = new NpgsqlConnection(connectionString);
        }

        public ConnectionState State => Npgsql.State;
        public void Open() => Npgsql.Open();
        public void Close() => Npgsql.Close();
        public OracleTransaction BeginTransaction() => new OracleTransaction(Npgsql.BeginTransaction());
    }

    public sealed class OracleTransaction : IDisposable
    {
        internal readonly NpgsqlTransaction Npgsql;

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            Npgsql = transaction;
        }

        public void Commit() => Npgsql.Commit();
        public void Rollback() => Npgsql.Rollback();
        public void Dispose() => Npgsql.Dispose();
    }

    public sealed class OracleCommand
    {
        /// <summary>
        /// ODP.NET sends SQL to Oracle unchanged. Here, sysdate becomes the local timestamp cut to
        /// whole seconds, which matches the precision of Oracle's DATE.
        /// </summary>
        private static readonly Regex Sysdate = new Regex(@"\bsysdate\b", RegexOptions.IgnoreCase);
        private static readonly Regex NextVal = new Regex(@"\b(\w+)\.nextval\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// PostgreSQL needs FROM after DELETE, which Oracle lets a statement leave out, so the word
        /// is inserted.
        /// </summary>
        private static readonly Regex DeleteWithoutFrom = new Regex(@"^\s*delete\s+(?!from\b)", RegexOptions.IgnoreCase);
        /// <summary>
        /// PostgreSQL rejects SET columns qualified by the table alias. For example, update T a set
        /// a.X = :x where a.Y = 1 keeps the alias but sets X.
        /// </summary>
        private static readonly Regex UpdateAlias = new Regex(@"^\s*update\s+\w+\s+(?!set\b)(\w+)\s+set\b(.*?)(\bwhere\b|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleTransaction Transaction { get; set; }
        /// <summary>
        /// This is null unless set, so Npgsql's own default timeout applies, unlike ODP.NET, whose
        /// default of 0 waits without limit.
        /// </summary>
        public int? CommandTimeout { get; set; }
        public List<IDataParameter> Parameters { get; } = new List<IDataParameter>();

        public int ExecuteNonQuery()
        {
            using (NpgsqlCommand command = ToNpgsql())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            using (NpgsqlCommand command = ToNpgsql())
            {
                return command.ExecuteScalar();
            }
        }

        internal NpgsqlCommand ToNpgsql()
        {
            NpgsqlCommand command = new NpgsqlCommand(null, Connection.Npgsql, Transaction?.Npgsql);
            if (CommandTimeout.HasValue)
            {
                command.CommandTimeout = CommandTimeout.Value;
            }
            command.CommandText = Bind(Rewrite(CommandText), command.Parameters);
            return command;
        }

        private static string Rewrite(string sql)
        {
            sql = Sysdate.Replace(sql, "date_trunc('second', localtimestamp)");
            sql = NextVal.Replace(sql, "nextval('$1')");
            sql = DeleteWithoutFrom.Replace(sql, "DELETE FROM ");
            return UpdateAlias.Replace(sql, m =>
            {
                string alias = m.Groups[1].Value;
                string set = Regex.Replace(m.Groups[2].Value, @"\b" + alias + @"\.(?=\w+\s*=)", "", RegexOptions.IgnoreCase);
                return m.Value.Substring(0, m.Groups[2].Index - m.Index) + set + m.Groups[3].Value;
            });
        }

        // Turns each :name placeholder outside literals and comments into a positional $n with a
        // fresh Npgsql parameter, so one parameter object may serve many placeholders and commands.
        private string Bind(string sql, NpgsqlParameterCollection target)
        {
            StringBuilder text = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int end = i + 1;
                if (c == '\'' || c == '"')
                {
                    end = sql.IndexOf(c, i + 1);
                    while (end >= 0 && end + 1 < sql.Length && sql[end + 1] == c)
                    {
                        end = sql.IndexOf(c, end + 2);
                    }
                    end = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '-' && end < sql.Length && sql[end] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                }
                else if (c == '/' && end < sql.Length && sql[end] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                }
                else if (c == ':' && end < sql.Length && (char.IsLetter(sql[end]) || sql[end] == '_') && (i == 0 || sql[i - 1] != ':'))
                {
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
                    {
                        end++;
                    }
                    target.Add(ToNpgsql(Find(sql.Substring(i + 1, end - i - 1))));
                    text.Append('$').Append(target.Count);
                    i = end;
                    continue;
                }
                text.Append(sql, i, end - i);
                i = end;
            }
            return text.ToString();
        }

        private IDataParameter Find(string name)
        {
            foreach (IDataParameter parameter in Parameters)
            {
                if (string.Equals(parameter.ParameterName.TrimStart(':'), name, StringComparison.OrdinalIgnoreCase))
                {
                    return parameter;
                }
            }
            // A placeholder with no matching parameter throws InvalidOperationException here,
            // unlike ODP.NET, where the server's ORA-01008 arrives as an OracleException.
            throw new InvalidOperationException("ORA-01008: not all variables bound (:" + name + ")");
        }

        // Oracle's values: null and '' are NULL; a string goes untyped so that PostgreSQL infers its
        // type from the context, as Oracle converts implicitly; dates are timestamps.
        private static NpgsqlParameter ToNpgsql(IDataParameter parameter)
        {
            object value = parameter.Value;
            if (value == null || value == DBNull.Value || value as string == "")
            {
                return new NpgsqlParameter { Value = DBNull.Value };
            }
            if (value is string)
            {
                return new NpgsqlParameter { Value = value, NpgsqlDbType = NpgsqlDbType.Unknown };
            }
            if (value is DateTime)
            {
                return new NpgsqlParameter { Value = value, NpgsqlDbType = NpgsqlDbType.Timestamp };
            }
            return new NpgsqlParameter { Value = value };
        }
    }

    public sealed class OracleDataAdapter
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataSet dataSet)
        {
            using (NpgsqlCommand npgsql = command.ToNpgsql())
            {
                return new NpgsqlDataAdapter(npgsql).Fill(dataSet);
            }
        }

        public int Fill(DataTable dataTable)
        {
            using (NpgsqlCommand npgsql = command.ToNpgsql())
            {
                return new NpgsqlDataAdapter(npgsql).Fill(dataTable);
            }
        }
    }
}
