// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0), which Mono does not have: its
// OleDbConnection.Open() throws NotImplementedException. These classes keep the names of
// System.Data.OleDb and only the members that the project calls, and hand the work to SQLite
// through Mono.Data.Sqlite. The project compiles this file in only off Windows.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        /// <summary>
        /// Takes the Data Source of an OLE DB connection string; SQLite creates that file when it
        /// does not exist yet.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder oleDb = new DbConnectionStringBuilder { ConnectionString = connectionString };
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder { DataSource = (string)oleDb["Data Source"] };
            Sqlite = new SqliteConnection(sqlite.ConnectionString);
        }

        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }
    }

    public class OleDbCommand
    {
        // Jet lets a table name stand bare after FROM, JOIN and an opening parenthesis; SQLite
        // reads a bare number as a value, so such a name is put in brackets.
        private static readonly Regex BareTableName = new Regex(@"(?<=\b(?:FROM|JOIN)\s+|\()(\w+)", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            _command = new SqliteCommand(BareTableName.Replace(commandText, "[$1]"), connection.Sqlite);
            Parameters = new OleDbParameterCollection(_command.Parameters);
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(_command.ExecuteReader());
        }
    }

    /// <summary>OLE DB parameters are positional (?), as SQLite's unnamed parameters are.</summary>
    public class OleDbParameterCollection
    {
        private readonly SqliteParameterCollection _parameters;

        internal OleDbParameterCollection(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value)
        {
            _parameters.Add(new SqliteParameter { Value = value });
        }
    }

    public class OleDbDataReader
    {
        private readonly SqliteDataReader _reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public int GetValues(object[] values)
        {
            return _reader.GetValues(values);
        }

        public int GetOrdinal(string name)
        {
            return _reader.GetOrdinal(name);
        }

        public DataTable GetSchemaTable()
        {
            return _reader.GetSchemaTable();
        }

        public void Close()
        {
            _reader.Close();
        }
    }
}
