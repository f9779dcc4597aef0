// Stand-in for OLE DB with its SQLOLEDB and MSDAORA providers and the SQL Server or Oracle server
// behind them (see README.md). The work goes to SQLite through Mono.Data.Sqlite: the database is the
// file that the connection string's Data Source names, beside KMSendSMS.exe when the path is relative.
// Only the members that KMSendSMS calls; the T-SQL and Oracle phrases it sends are rewritten for SQLite.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal SqliteConnection Sqlite;
		internal string Provider = "";

		public OleDbConnection()
		{
			Sqlite = new SqliteConnection();
		}

		/// <summary>
		/// Data Source becomes a file beside the assembly and Provider is not checked. Real
		/// OleDbConnection passes Data Source to the provider, which for SQLOLEDB names a server,
		/// and rejects a string without Provider.
		/// </summary>
		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			object source, provider;
			builder.TryGetValue("Data Source", out source);
			builder.TryGetValue("Provider", out provider);
			Provider = Convert.ToString(provider);
			string file = Path.Combine(Path.GetDirectoryName(typeof(OleDbConnection).Assembly.Location), Convert.ToString(source));
			Sqlite = new SqliteConnection("Data Source=" + file + ";Default Timeout=10;Journal Mode=Wal");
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

	public class OleDbParameterCollection : List<object>
	{
		public void AddWithValue(string name, object value)
		{
			Add(value);
		}
	}

	public class OleDbCommand
	{
		public OleDbConnection Connection { get; set; }
		public string CommandText { get; set; }
		public OleDbParameterCollection Parameters { get; private set; }

		public OleDbCommand() : this(null, null)
		{
		}

		public OleDbCommand(string sql, OleDbConnection connection)
		{
			CommandText = sql;
			Connection = connection;
			Parameters = new OleDbParameterCollection();
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand command = Sqlite())
				return command.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			using (SqliteCommand command = Sqlite())
				return command.ExecuteScalar();
		}

		public OleDbDataReader ExecuteReader()
		{
			SqliteCommand command = Sqlite();
			return new OleDbDataReader(command, command.ExecuteReader());
		}

		// The positional ? parameters become @p0, @p1... in their order, before the rewriting moves them.
		internal SqliteCommand Sqlite()
		{
			int n = 0;
			string sql = Regex.Replace(CommandText, @"'[^']*'|\?", m => m.Value == "?" ? "@p" + n++ : m.Value);
			SqliteCommand command = new SqliteCommand(Dialect.ToSqlite(sql, Connection), Connection.Sqlite);
			for (int i = 0; i < Parameters.Count; i++)
				command.Parameters.AddWithValue("@p" + i, Parameters[i]);
			return command;
		}
	}

	public class OleDbDataReader
	{
		private SqliteCommand command;
		private SqliteDataReader reader;

		internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			this.command = command;
			this.reader = reader;
		}

		public object this[int i]
		{
			get { return reader[i]; }
		}

		public bool Read()
		{
			return reader.Read();
		}

		public void Close()
		{
			reader.Close();
			command.Dispose();
		}
	}

	public class OleDbDataAdapter
	{
		private OleDbCommand command;

		public OleDbDataAdapter(string sql, OleDbConnection connection)
		{
			command = new OleDbCommand(sql, connection);
		}

		public int Fill(DataSet dataSet, string table)
		{
			using (SqliteCommand sqlite = command.Sqlite())
				return new SqliteDataAdapter(sqlite).Fill(dataSet, table);
		}
	}

	// The T-SQL (SQLOLEDB) and Oracle (MSDAORA) phrases of KMSmgSend and ProjectInstaller, in SQLite;
	// a provider's phrases only on its connections, so that the other's fail there as on its server.
	internal static class Dialect
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		private static readonly string[,] Phrases =
		{
			{ "SQLOLEDB", @"convert\(char\(10\),\s*dateadd\(day,\s*-2,\s*getdate\(\s*\)\s*\),\s*120\)", "date('now','localtime','-2 days')" },
			{ "MSDAORA", @"to_char\(trunc\(sysdate\s*-\s*2\),\s*'[^']*'\)", "datetime('now','localtime','-2 days','start of day')" },
			{ "MSDAORA", @"to_char\(sysdate,\s*'[^']*'\)|\bsysdate\b", "datetime('now','localtime')" },
			{ "SQLOLEDB", @"getdate\(\s*\)", "datetime('now','localtime')" },
			{ "SQLOLEDB", @"\bisnull\(", "ifnull(" },
			{ "MSDAORA", @"\bnvl\(", "ifnull(" },
			{ "SQLOLEDB", @"^\s*set\s+identity_insert\s+\w+\s+on\s+", "" },
			{ "SQLOLEDB", @"^\s*if\s+not\s+exists\s*\((.*)\)\s*(insert\s+into\s+\w+\s*\([^)]*\))\s*values\s*\((.*)\)\s*$", "$2 select $3 where not exists($1)" },
			{ "SQLOLEDB", @"if\s+exists\s*\(\s*select\s+1\s+from\s+sysobjects\s+where\s+id\s*=\s*object_id\('(\w+)'\)[^)]*\)\s*drop\s+(table|trigger)\s+\w+", "drop $2 if exists $1;" },
			{ "SQLOLEDB", @"\bsysobjects\s+where\s+id\s*=\s*object_id\('(\w+)'\)\s+and\s+type\s*=\s*'U'", "sqlite_master where type = 'table' and name = '$1'" },
			{ "SQLOLEDB", @"\)\s*create\s+table\b", ");create table" },
			{ "SQLOLEDB", @"numeric\(15\)\s+identity", "integer primary key autoincrement" },
			{ "SQLOLEDB", @"primary\s+key\s+nonclustered", "unique" },
			{ "SQLOLEDB", @"\bdbo\.", "" },
		};

		private static readonly Regex Trigger = new Regex(@"^\s*create\s+trigger\s+(\w+)\s+on\s+(\w+)\s+for\s+delete\s+as\s+begin(.*)end\s*$", Options);

		public static string ToSqlite(string sql, OleDbConnection connection)
		{
			for (int i = 0; i < Phrases.GetLength(0); i++)
				if (connection.Provider.StartsWith(Phrases[i, 0], StringComparison.OrdinalIgnoreCase))
					sql = Regex.Replace(sql, Phrases[i, 1], Phrases[i, 2], Options);
			Match trigger = Trigger.Match(sql);
			if (!trigger.Success)
				return sql;
			// SQL Server's deleted: the deleted rows with all of the table's columns.
			List<string> columns = new List<string>();
			using (SqliteCommand info = new SqliteCommand("pragma table_info(" + trigger.Groups[2].Value + ")", connection.Sqlite))
			using (SqliteDataReader reader = info.ExecuteReader())
				while (reader.Read())
					columns.Add("old." + reader["name"] + " " + reader["name"]);
			string body = Regex.Replace(trigger.Groups[3].Value, @"\bdeleted\b", "(select " + string.Join(", ", columns) + ") deleted", Options);
			return "create trigger " + trigger.Groups[1].Value + " after delete on " + trigger.Groups[2].Value + " for each row begin " + body.Trim().TrimEnd(';') + "; end";
		}
	}
}
