// Stand-in for System.Data.SqlClient: SQL Server can't be had here, so these classes hand each call
// on to MariaDB through MySqlConnector, with only the members the archive code calls.
// A stored procedure's parameter p_X receives the command's @X (names match case-insensitively,
// surrounding blanks ignored); a parameter the command does not supply, or supplies as null,
// reaches the procedure as NULL. Output parameters are filled after execution.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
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
            // SqlClient throws when a command runs on a connection with a pending local
            // transaction but has no Transaction of its own. Here NewCommand attaches whichever
            // transaction the connection last began, and a command's Transaction property is never
            // read.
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
                // A Guid is sent here as its text, where SqlClient sends a uniqueidentifier value,
                // so comparisons and ordering on the server follow the text.
                return Value.ToString();
            }
            // SqlClient sends at most Size characters (bytes for binary) of a value.
            if (Size > 0 && Value is string && ((string)Value).Length > Size)
            {
                return ((string)Value).Substring(0, Size);
            }
            if (Size > 0 && Value is byte[] && ((byte[])Value).Length > Size)
            {
                return ((byte[])Value).AsSpan(0, Size).ToArray();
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
            // The behavior argument is ignored here, whereas SqlClient honours it; with
            // CloseConnection, for one, SqlClient closes the connection along with the reader.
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
                // SqlClient sends a text command to the server as written. Here the SQL Server
                // forms that TransactSql knows are rewritten for MariaDB first, and any other SQL
                // Server syntax reaches MariaDB unchanged.
                MySqlCommand text = NewCommand(TransactSql.ToMariaDb(CommandText));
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
            // Command parameters are matched against the procedure's catalog list, so a parameter
            // the procedure lacks is dropped without error, where SQL Server rejects it. A
            // ReturnValue parameter is never given a procedure return code as SqlClient gives it.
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
            // Each procedure's parameter list is read once for each database name in the process
            // and then reused, so a procedure changed while the process runs keeps its earlier
            // list here; SqlClient reads no such list.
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

    // Rewrites the SQL Server forms that the archive's search query generator writes
    // (ArchiveSqlServer.QueryGenerator.cs and .WhereClauseAndCleanup.cs) into MariaDB's, so that a
    // generated search gives what SQL Server would. A text without those forms passes unchanged;
    // quoted values are never rewritten.
    internal sealed class TransactSql
    {
        private static readonly Regex _token = new Regex(
            @"\s+|'(?:[^']|'')*'|`[^`]*`|""[^""]*""|\[[^\]]*\]|[#@]?[\w$]+|!=|<>|<=|>=|[\s\S]");
        private static readonly string[] _statements = { "SET", "CREATE", "ALTER", "INSERT", "DROP", "SELECT" };
        private static readonly string[] _markers = { "NOCOUNT", "ROWCOUNT", "CHARINDEX", "DATEPART", "DATEADD", "LEN" };
        private static readonly string[] _charTypes = { "NVARCHAR", "VARCHAR", "NCHAR", "CHAR" };
        private static readonly Dictionary<string, string> _dateParts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "hh", "HOUR" }, { "mi", "MINUTE" } };

        private readonly List<string> _t = new List<string>();

        private TransactSql(string text)
        {
            foreach (Match match in _token.Matches(text))
            {
                _t.Add(match.Value);
            }
        }

        public static string ToMariaDb(string text)
        {
            TransactSql sql = new TransactSql(text ?? "");
            return sql.IsTransactSql() ? sql.Batch() : text;
        }

        private bool IsTransactSql()
        {
            for (int i = 0; i < _t.Count; i++)
            {
                int next = Next(i + 1);
                if (_t[i][0] == '[' || (_t[i].Length > 1 && _t[i][0] == '#') || Is(_t[i], _markers) ||
                    (Is(_t[i], "SELECT") && Is(At(next), "TOP")) ||
                    (Is(_t[i], "CONVERT") && At(next) == "(" && Is(At(Next(next + 1)), _charTypes)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Is(string token, params string[] words)
        {
            return Array.Exists(words, word => string.Equals(token, word, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsBlank(string token)
        {
            return token.Trim().Length == 0;
        }

        private string At(int i)
        {
            return i < _t.Count ? _t[i] : "";
        }

        // The first token from i on that is not blank.
        private int Next(int i)
        {
            while (i < _t.Count && IsBlank(_t[i]))
            {
                i++;
            }
            return i;
        }

        // The ")" that closes the "(" at i.
        private int Close(int i)
        {
            for (int depth = 0; i < _t.Count; i++)
            {
                if (_t[i] == "(")
                {
                    depth++;
                }
                else if (_t[i] == ")" && --depth == 0)
                {
                    return i;
                }
            }
            return _t.Count;
        }

        // Where the words stand in [s, e) outside parentheses.
        private List<int> Find(int s, int e, params string[] words)
        {
            List<int> found = new List<int>();
            for (int i = s; i < e; i++)
            {
                if (_t[i] == "(")
                {
                    i = Close(i);
                }
                else if (Is(_t[i], words))
                {
                    found.Add(i);
                }
            }
            return found;
        }

        private bool IsLiteral(int s, int e)
        {
            s = Next(s);
            return s < e && _t[s][0] == '\'' && Next(s + 1) >= e;
        }

        // Statements follow each other with only blanks between them. SET NOCOUNT goes; SET ROWCOUNT n
        // limits the selects that follow; a #table is a temporary table of the connection.
        private string Batch()
        {
            List<int[]> ranges = new List<int[]>();
            int start = Next(0);
            string last = "";
            for (int i = start; i < _t.Count; i = Next(i + 1))
            {
                if (_t[i] == ";" || (i > start && Is(_t[i], _statements) && !Is(last, "UNION", "ALL")))
                {
                    ranges.Add(new[] { start, i });
                    start = _t[i] == ";" ? Next(i + 1) : i;
                }
                i = _t[i] == "(" ? Close(i) : i;
                last = At(i);
            }
            ranges.Add(new[] { start, _t.Count });

            List<string> statements = new List<string>();
            int rowCount = 0;
            bool isString;
            foreach (int[] range in ranges)
            {
                int s = range[0], second = Next(s + 1);
                string first = At(s).ToUpperInvariant();
                if (s >= range[1])
                {
                    continue;
                }
                if (first == "SET" && Is(At(second), "NOCOUNT", "ROWCOUNT"))
                {
                    // Only a number is accepted after ROWCOUNT; SQL Server also takes a variable,
                    // which here fails in int.Parse.
                    rowCount = Is(_t[second], "ROWCOUNT") ? int.Parse(At(Next(second + 1)), CultureInfo.InvariantCulture) : rowCount;
                }
                else if (first == "SELECT")
                {
                    // The row count is applied here only to SELECT statements, as a LIMIT, whereas
                    // on SQL Server SET ROWCOUNT also stops INSERT, UPDATE and DELETE after that
                    // many rows.
                    statements.Add(Select(s, range[1]) + (rowCount > 0 ? " LIMIT " + rowCount : ""));
                }
                else
                {
                    string statement = Expression(s, range[1], false, out isString);
                    bool temporary = (first == "CREATE" || first == "DROP") && At(Next(second + 1)).StartsWith("#");
                    statements.Add(temporary ? first + " TEMPORARY" + statement.Substring(first.Length) : statement);
                }
            }
            return string.Join(";\n", statements);
        }

        // SELECT [TOP n] with 'Alias' = expr columns; in ORDER BY a quoted name is a column's.
        private string Select(int s, int e)
        {
            int i = Next(s + 1);
            string limit = "";
            if (Is(At(i), "TOP"))
            {
                // Only the token after TOP becomes the limit; SQL Server's TOP (n), TOP n PERCENT
                // and WITH TIES have no counterpart here.
                limit = " LIMIT " + At(Next(i + 1));
                i = Next(i + 1) + 1;
            }
            List<int> from = Find(i, e, "FROM");
            int f = from.Count > 0 ? from[0] : e;
            List<int> order = Find(f, e, "ORDER");
            int o = order.Count > 0 ? order[0] : e;
            List<int> commas = Find(i, f, ",");
            commas.Add(f);
            List<string> columns = new List<string>();
            bool isString;
            foreach (int comma in commas)
            {
                int name = Next(i), equals = Next(name + 1);
                columns.Add(name < comma && _t[name][0] == '\'' && At(equals) == "="
                    ? Expression(equals + 1, comma, false, out isString).Trim() + " AS `" + _t[name].Trim('\'') + "`"
                    : Expression(i, comma, false, out isString).Trim());
                i = comma + 1;
            }
            return (_t[s] + " " + string.Join(", ", columns) + " " + Expression(f, o, false, out isString) +
                Expression(o, e, true, out isString)).TrimEnd() + limit;
        }

        // Translates [s, e); isString tells whether it is one string value, such as SQL Server joins with +.
        private string Expression(int s, int e, bool quotedNames, out bool isString)
        {
            List<int> plus = Find(s, e, "+");
            if (plus.Count > 0)
            {
                List<string> operands = new List<string>();
                bool anyString = false;
                plus.Add(e);
                foreach (int at in plus)
                {
                    operands.Add(Expression(s, at, quotedNames, out isString).Trim());
                    anyString |= isString;
                    s = at + 1;
                }
                isString = anyString;
                return anyString ? "CONCAT(" + string.Join(", ", operands) + ")" : string.Join(" + ", operands);
            }

            StringBuilder sql = new StringBuilder();
            int items = 0;
            isString = false;
            for (int i = s; i < e; i++)
            {
                string token = _t[i];
                int next = Next(i + 1);
                items += IsBlank(token) ? 0 : 1;
                if (IsBlank(token))
                {
                    sql.Append(token);
                }
                else if (Is(token, "CLUSTERED") || (Is(token, "WITH") && Is(At(next), "NOCHECK")))
                {
                    i = Is(token, "WITH") ? next : i;
                }
                else if (token == "(")
                {
                    int close = Close(i);
                    sql.Append("(").Append(Is(At(Next(i + 1)), "SELECT") ? Select(Next(i + 1), close)
                        : Expression(i + 1, close, false, out isString)).Append(")");
                    i = close;
                }
                else if (At(next) == "(" && (char.IsLetter(token[0]) || token[0] == '#' || token[0] == '_'))
                {
                    sql.Append(Call(i, next, out isString));
                    i = Close(next);
                }
                else if (token[0] == '[' || (token[0] == '\'' && quotedNames))
                {
                    sql.Append('`').Append(token.Substring(1, token.Length - 2)).Append('`');
                }
                else
                {
                    isString = token[0] == '\'';
                    sql.Append(token.Length > 1 && token[0] == '#' ? token.Substring(1) : token);
                }
            }
            isString &= items == 1;
            return sql.ToString();
        }

        private string Call(int name, int open, out bool isString)
        {
            int close = Close(open);
            List<int> commas = Find(open + 1, close, ",");
            commas.Add(close);
            List<string> args = new List<string>();
            List<bool> literals = new List<bool>();
            for (int s = open + 1, k = 0; k < commas.Count; s = commas[k++] + 1)
            {
                args.Add(Expression(s, commas[k], false, out isString).Trim());
                literals.Add(IsLiteral(s, commas[k]));
            }
            isString = false;
            switch (_t[name].ToUpperInvariant())
            {
                case "CONVERT":
                    if (Is(At(Next(open + 1)), _charTypes) && args.Count > 1)
                    {
                        isString = true;
                        // Only style 112 on a value that is not a literal becomes a yyyymmdd
                        // string. Other styles, and style 112 on a literal, give MariaDB's own
                        // text of the value, whereas SQL Server formats the value by the style.
                        return args.Count == 3 && args[2] == "112" && !literals[1]
                            ? "DATE_FORMAT(" + args[1] + ", '%Y%m%d')" : "CAST(" + args[1] + " AS CHAR)";
                    }
                    break;
                case "DATEPART":
                    // Only the hh and mi date parts are known here and in DATEADD; any other part
                    // throws KeyNotFoundException, where SQL Server accepts every date part.
                    return _dateParts[args[0]] + "(" + args[1] + ")";
                case "DATEADD":
                    return "DATE_ADD(" + args[2] + ", INTERVAL " + args[1] + " " + _dateParts[args[0]] + ")";
                case "CHARINDEX":
                    return "LOCATE(" + args[0] + ", " + args[1] + (args.Count == 3 ? ", GREATEST(" + args[2] + ", 1)" : "") + ")";
                case "SUBSTRING":
                    // SQL Server counts a start below 1 into the length.
                    isString = true;
                    return "SUBSTRING(" + args[0] + ", GREATEST(" + args[1] + ", 1), (" + args[1] + ") + (" + args[2] +
                        ") - GREATEST(" + args[1] + ", 1))";
                case "LEN":
                    return "CHAR_LENGTH(RTRIM(" + args[0] + "))";
                case "CAST":
                    List<int> cast = Find(open + 1, close, "AS");
                    bool value;
                    string text = Expression(open + 1, cast[0], false, out value).Trim();
                    if (Is(At(Next(cast[0] + 1)), "DATETIME") && value && !IsLiteral(open + 1, cast[0]))
                    {
                        // Only a string laid out as yyyymmdd hh:mi converts this way; SQL Server
                        // accepts many more layouts, which STR_TO_DATE does not read the same way.
                        return "STR_TO_DATE(" + text + ", '%Y%m%d %H:%i')";
                    }
                    break;
            }
            string function = _t[name][0] == '#' ? _t[name].Substring(1) : _t[name];
            return function + string.Concat(_t.GetRange(name + 1, open - name - 1)) + "(" + string.Join(", ", args) + ")";
        }
    }
}
