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
    /// Each command runs on its own pooled MariaDB connection, so that several threads can each
    /// have a reader open at once, as with MultipleActiveResultSets.
    /// </summary>
    public class SqlConnection
    {
        string Target;
        bool IsOpen;

        public string ConnectionString
        {
            set
            {
                DbConnectionStringBuilder Given = new DbConnectionStringBuilder { ConnectionString = value };
                Target = new MySqlConnectionStringBuilder
                {
                    // A SQL Server data source may name an instance after a backslash.
                    Server = Convert.ToString(Given["Data Source"]).Split('\\')[0],
                    UserID = Convert.ToString(Given["User ID"]),
                    Password = Convert.ToString(Given["Password"]),
                }.ConnectionString;
            }
        }

        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The connection is already open.");

            using (MySqlConnection Server = OpenTarget()) { }
            IsOpen = true;
        }

        internal MySqlConnection OpenTarget()
        {
            MySqlConnection Server = new MySqlConnection(Target);
            Server.Open();
            return Server;
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(this);
        }
    }

    public class SqlCommand : IDisposable
    {
        readonly SqlConnection Connection;
        public string CommandText;

        internal SqlCommand(SqlConnection Connection)
        {
            this.Connection = Connection;
        }

        /// <summary>
        /// Rewrites "SELECT TOP n ..." as "SELECT ... LIMIT n" and "db..table" as "db.table".
        /// </summary>
        MySqlCommand Translate(MySqlConnection Server)
        {
            string Sql = CommandText;
            Match Top = Regex.Match(Sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (Top.Success)
                Sql = String.Format("SELECT {0} LIMIT {1}", Sql.Substring(Top.Length), Top.Groups[1].Value);

            return new MySqlCommand(Regex.Replace(Sql, @"(\w)\.\.(\w)", "$1.$2"), Server);
        }

        public object ExecuteScalar()
        {
            using (MySqlConnection Server = Connection.OpenTarget())
                return Translate(Server).ExecuteScalar();
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(Translate(Connection.OpenTarget()).ExecuteReader(CommandBehavior.CloseConnection));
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
