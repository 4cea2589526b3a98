// Stand-in for ODP.NET's OracleParameter and OracleDbType (Oracle.DataAccess.Client): only the
// members the code calls. Values are handed on to PostgreSQL by OracleCommand.
using System.Data;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType
    {
        Int32,
        NVarchar2,
        Varchar2,
        Char,
        Decimal,
        Date,
        TimeStamp
    }

    public class OracleParameter : IDataParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        // The value's own type decides how it is sent (see OracleCommand), as Oracle converts it.
        public OracleParameter(string parameterName, OracleDbType type, object value, ParameterDirection direction)
            : this(parameterName, value)
        {
            Direction = direction;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public DbType DbType { get; set; }
        public bool IsNullable => true;
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
    }
}
