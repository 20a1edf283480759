// Stand-in for the VistaDB engine, which no package registry serves: a book is kept as an SQLite file,
// and each class hands its work on to Mono.Data.Sqlite. Only the members that this program calls are here.
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace VistaDB.Provider {
    public class VistaDBConnection {
        internal readonly SqliteConnection Sqlite;

        /// <summary>
        /// Connection to a book file; SQLite keeps no password, and a file that does not exist is not made.
        /// </summary>
        public VistaDBConnection(string pConnectionString) {
            var options = new DbConnectionStringBuilder { ConnectionString = pConnectionString };
            options.Remove("Password");
            options["FailIfMissing"] = true;
            Sqlite = new SqliteConnection(options.ConnectionString);
        }
        public void Open() {
            Sqlite.Open();
        }
        public void Close() {
            Sqlite.Close();
        }
    }

    public class VistaDBCommand {
        private readonly SqliteCommand _Command;

        public VistaDBCommand(string pCommandText, VistaDBConnection pConnection) {
            _Command = new SqliteCommand(pCommandText, pConnection.Sqlite);
            Connection = pConnection;
            Parameters = new VistaDBParameterCollection(_Command.Parameters);
        }
        public VistaDBConnection Connection { get; private set; }
        public VistaDBParameterCollection Parameters { get; private set; }
        public string CommandText {
            get { return _Command.CommandText; }
            set { _Command.CommandText = value; }
        }
        public IDataReader ExecuteReader() {
            return _Command.ExecuteReader();
        }
    }

    public class VistaDBParameterCollection {
        private readonly SqliteParameterCollection _Parameters;

        internal VistaDBParameterCollection(SqliteParameterCollection pParameters) {
            _Parameters = pParameters;
        }
        public void AddWithValue(string pName, object pValue) {
            _Parameters.AddWithValue(pName, pValue);
        }
    }

    public class VistaDBDataAdapter : System.IDisposable {
        private readonly SqliteDataAdapter _Adapter;

        public VistaDBDataAdapter(string pQuery, VistaDBConnection pConnection) {
            _Adapter = new SqliteDataAdapter(pQuery, pConnection.Sqlite);
        }
        public int Fill(DataTable pTable) {
            return _Adapter.Fill(pTable);
        }
        public void Dispose() {
            _Adapter.SelectCommand.Dispose();
            _Adapter.Dispose();
        }
    }
}
