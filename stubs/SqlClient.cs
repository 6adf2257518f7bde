// Stand-in for System.Data.SqlClient: SQL Server can't be had here, so these classes hand each call
// on to MariaDB through MySqlConnector, with only the members the archive code calls.
// A stored procedure's parameter p_X receives the command's @X (names match case-insensitively,
// surrounding blanks ignored); a parameter the command does not supply, or supplies as null,
// reaches the procedure as NULL. Output parameters are filled after execution.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder
    {
        private readonly MySqlConnectionStringBuilder _builder;

        public SqlConnectionStringBuilder(string connectionString)
        {
            _builder = new MySqlConnectionStringBuilder(connectionString);
        }

        public int ConnectTimeout
        {
            get { return (int)_builder.ConnectionTimeout; }
            set { _builder.ConnectionTimeout = (uint)value; }
        }

        public string ConnectionString
        {
            get { return _builder.ConnectionString; }
        }
    }

    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;
        internal SqlTransaction ActiveTransaction;

        public SqlConnection(string connectionString)
        {
            // Output parameters travel through session variables.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(connectionString);
            builder.AllowUserVariables = true;
            Inner = new MySqlConnection(builder.ConnectionString);
        }

        public int ConnectionTimeout
        {
            get { return Inner.ConnectionTimeout; }
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        public SqlTransaction BeginTransaction()
        {
            ActiveTransaction = new SqlTransaction(this, Inner.BeginTransaction());
            return ActiveTransaction;
        }
    }

    public sealed class SqlTransaction : IDisposable
    {
        internal readonly MySqlTransaction Inner;

        internal SqlTransaction(SqlConnection connection, MySqlTransaction inner)
        {
            Connection = connection;
            Inner = inner;
        }

        // Null once the transaction has been committed or rolled back.
        public SqlConnection Connection { get; private set; }

        public void Commit()
        {
            Inner.Commit();
            Connection = null;
        }

        public void Rollback()
        {
            Inner.Rollback();
            Connection = null;
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, SqlDbType dbType, int size)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
            Size = size;
            Direction = ParameterDirection.Input;
        }

        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }

        internal static string Key(string name)
        {
            return name.Trim().TrimStart('@').ToLowerInvariant();
        }

        internal object ToDb()
        {
            if (Value == null || Value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (Value is Guid)
            {
                return Value.ToString();
            }
            return Value;
        }

        // Gives a value read back from the server the type SqlClient gives this parameter's type.
        internal void FromDb(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                Value = DBNull.Value;
                return;
            }
            if (value is byte[] && SqlDbType != SqlDbType.Image)
            {
                value = Encoding.UTF8.GetString((byte[])value);
            }
            switch (SqlDbType)
            {
                case SqlDbType.UniqueIdentifier: Value = new Guid(value.ToString()); break;
                case SqlDbType.Bit: Value = Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0; break;
                case SqlDbType.TinyInt: Value = Convert.ToByte(value, CultureInfo.InvariantCulture); break;
                case SqlDbType.Int: Value = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case SqlDbType.BigInt: Value = Convert.ToInt64(value, CultureInfo.InvariantCulture); break;
                case SqlDbType.DateTime: Value = Convert.ToDateTime(value, CultureInfo.InvariantCulture); break;
                case SqlDbType.Image: Value = value is string ? Encoding.UTF8.GetBytes((string)value) : value; break;
                default: Value = Convert.ToString(value, CultureInfo.InvariantCulture); break;
            }
        }
    }

    public sealed class SqlParameterCollection
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        public SqlParameter Add(string parameterName, SqlDbType dbType)
        {
            return Add(parameterName, dbType, 0);
        }

        public SqlParameter Add(string parameterName, SqlDbType dbType, int size)
        {
            SqlParameter parameter = new SqlParameter(parameterName, dbType, size);
            _parameters.Add(parameter);
            return parameter;
        }

        public SqlParameter this[string parameterName]
        {
            get
            {
                SqlParameter parameter = Find(parameterName);
                if (parameter == null)
                {
                    throw new IndexOutOfRangeException("No parameter " + parameterName + ".");
                }
                return parameter;
            }
        }

        internal SqlParameter Find(string parameterName)
        {
            string key = SqlParameter.Key(parameterName);
            return _parameters.Find(p => SqlParameter.Key(p.ParameterName) == key);
        }

        internal List<SqlParameter> All
        {
            get { return _parameters; }
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        // Procedure name -> its parameters (name, mode) in order.
        private static readonly ConcurrentDictionary<string, List<KeyValuePair<string, string>>> _procedures =
            new ConcurrentDictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        // Command parameter -> session variable that carries it out of the procedure.
        private readonly List<KeyValuePair<SqlParameter, string>> _outputs = new List<KeyValuePair<SqlParameter, string>>();

        public SqlCommand()
            : this(null)
        {
        }

        public SqlCommand(string cmdText)
        {
            CommandText = cmdText;
            CommandType = CommandType.Text;
            CommandTimeout = 30;
            Parameters = new SqlParameterCollection();
        }

        public SqlCommand(string cmdText, SqlConnection connection)
            : this(cmdText)
        {
            Connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
            : this(cmdText, connection)
        {
            Transaction = transaction;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            int result = Build().ExecuteNonQuery();
            ReadOutputs();
            return result;
        }

        public object ExecuteScalar()
        {
            object result = Build().ExecuteScalar();
            ReadOutputs();
            return result;
        }

        public SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlDataReader(Build().ExecuteReader(), this);
        }

        public void Dispose()
        {
        }

        private MySqlCommand NewCommand(string text)
        {
            MySqlCommand command = new MySqlCommand(text, Connection.Inner);
            if (Connection.ActiveTransaction != null && Connection.ActiveTransaction.Connection != null)
            {
                command.Transaction = Connection.ActiveTransaction.Inner;
            }
            command.CommandTimeout = CommandTimeout;
            return command;
        }

        internal MySqlCommand Build()
        {
            _outputs.Clear();
            if (CommandType != CommandType.StoredProcedure)
            {
                MySqlCommand text = NewCommand(CommandText);
                foreach (SqlParameter parameter in Parameters.All)
                {
                    text.Parameters.AddWithValue("@" + parameter.ParameterName.Trim().TrimStart('@'), parameter.ToDb());
                }
                return text;
            }

            MySqlCommand call = NewCommand(null);
            MySqlCommand setOutputs = NewCommand(null);
            StringBuilder callText = new StringBuilder("CALL `" + CommandText + "`(");
            StringBuilder setText = new StringBuilder();
            List<KeyValuePair<string, string>> procedureParameters = ProcedureParameters();
            for (int i = 0; i < procedureParameters.Count; i++)
            {
                string name = procedureParameters[i].Key;
                SqlParameter parameter = Parameters.Find(name.StartsWith("p_", StringComparison.OrdinalIgnoreCase) ? name.Substring(2) : name);
                object value = parameter == null ? DBNull.Value : parameter.ToDb();
                callText.Append(i == 0 ? "" : ", ");
                if (procedureParameters[i].Value == "IN")
                {
                    callText.Append("@p" + i);
                    call.Parameters.AddWithValue("@p" + i, value);
                }
                else
                {
                    callText.Append("@o" + i);
                    setText.Append(setText.Length == 0 ? "SET " : ", ").Append("@o" + i + " = @p" + i);
                    setOutputs.Parameters.AddWithValue("@p" + i, value);
                    if (parameter != null)
                    {
                        _outputs.Add(new KeyValuePair<SqlParameter, string>(parameter, "@o" + i));
                    }
                }
            }
            if (setText.Length > 0)
            {
                setOutputs.CommandText = setText.ToString();
                setOutputs.ExecuteNonQuery();
            }
            call.CommandText = callText.Append(")").ToString();
            return call;
        }

        private List<KeyValuePair<string, string>> ProcedureParameters()
        {
            return _procedures.GetOrAdd(Connection.Inner.Database + "." + CommandText, delegate(string key)
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                MySqlCommand query = NewCommand("SELECT PARAMETER_NAME, PARAMETER_MODE FROM information_schema.PARAMETERS " +
                    "WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' " +
                    "AND PARAMETER_NAME IS NOT NULL ORDER BY ORDINAL_POSITION");
                query.Parameters.AddWithValue("@name", CommandText);
                using (MySqlDataReader reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1)));
                    }
                }
                return list;
            });
        }

        internal void ReadOutputs()
        {
            if (_outputs.Count == 0)
            {
                return;
            }
            StringBuilder text = new StringBuilder("SELECT ");
            for (int i = 0; i < _outputs.Count; i++)
            {
                text.Append(i == 0 ? "" : ", ").Append(_outputs[i].Value);
            }
            using (MySqlDataReader reader = NewCommand(text.ToString()).ExecuteReader())
            {
                reader.Read();
                for (int i = 0; i < _outputs.Count; i++)
                {
                    _outputs[i].Key.FromDb(reader.GetValue(i));
                }
            }
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly MySqlDataReader _reader;
        private readonly SqlCommand _command;
        private bool _closed;

        internal SqlDataReader(MySqlDataReader reader, SqlCommand command)
        {
            _reader = reader;
            _command = command;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            return _reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
        }

        public void Close()
        {
            if (!_closed)
            {
                _closed = true;
                _reader.Dispose();
                _command.ReadOutputs();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public SqlCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            int rows = new MySqlDataAdapter(SelectCommand.Build()).Fill(dataSet);
            SelectCommand.ReadOutputs();
            return rows;
        }

        public int Fill(DataTable dataTable)
        {
            int rows = new MySqlDataAdapter(SelectCommand.Build()).Fill(dataTable);
            SelectCommand.ReadOutputs();
            return rows;
        }

        public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType)
        {
            DataTable[] tables = new MySqlDataAdapter(SelectCommand.Build()).FillSchema(dataSet, schemaType);
            SelectCommand.ReadOutputs();
            return tables;
        }

        public void Dispose()
        {
        }
    }
}
