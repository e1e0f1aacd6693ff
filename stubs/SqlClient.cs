// Stand-in for System.Data.SqlClient: SQL Server doesn't run here, so each command goes to a
// MariaDB server through MySqlConnector, after the T-SQL forms that the program uses are rewritten.
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { set { this["Data Source"] = value; } }
        public string UserID { set { this["User ID"] = value; } }
        public string Password { set { this["Password"] = value; } }
        public bool MultipleActiveResultSets { set { this["MultipleActiveResultSets"] = value; } }
    }

    /// <summary>
    /// One MariaDB connection, for one thread at a time as with SQL Server. MariaDB allows one open
    /// reader per connection, which is all that the program's use of MultipleActiveResultSets needs.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        readonly MySqlConnection Server = new MySqlConnection();

        public SqlConnection()
        {
        }

        public SqlConnection(string ConnectionString)
        {
            this.ConnectionString = ConnectionString;
        }

        public string ConnectionString
        {
            set
            {
                DbConnectionStringBuilder Given = new DbConnectionStringBuilder { ConnectionString = value };
                Server.ConnectionString = new MySqlConnectionStringBuilder
                {
                    // A SQL Server data source may name an instance after a backslash.
                    Server = Convert.ToString(Given["Data Source"]).Split('\\')[0],
                    UserID = Convert.ToString(Given["User ID"]),
                    Password = Convert.ToString(Given["Password"]),
                }.ConnectionString;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when already open.
        /// </summary>
        public void Open()
        {
            Server.Open();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(Server);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class SqlCommand : IDisposable
    {
        readonly MySqlConnection Server;
        public string CommandText;

        internal SqlCommand(MySqlConnection Server)
        {
            this.Server = Server;
        }

        /// <summary>
        /// Rewrites "SELECT TOP n ..." as "SELECT ... LIMIT n" and "db..table" as "db.table".
        /// </summary>
        MySqlCommand Translate()
        {
            string Sql = CommandText;
            Match Top = Regex.Match(Sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (Top.Success)
                Sql = String.Format("SELECT {0} LIMIT {1}", Sql.Substring(Top.Length), Top.Groups[1].Value);

            return new MySqlCommand(Regex.Replace(Sql, @"(\w)\.\.(\w)", "$1.$2"), Server);
        }

        public object ExecuteScalar()
        {
            return Translate().ExecuteScalar();
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(Translate().ExecuteReader());
        }

        public void Dispose()
        {
        }
    }

    public class SqlDataReader : IDisposable
    {
        readonly MySqlDataReader Reader;

        internal SqlDataReader(MySqlDataReader Reader)
        {
            this.Reader = Reader;
        }

        public object this[string Name] { get { return Reader[Name]; } }

        public bool Read()
        {
            return Reader.Read();
        }

        public void Close()
        {
            Reader.Close();
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}
