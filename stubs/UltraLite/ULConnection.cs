// Stand-in for iAnywhere.Data.UltraLite.ULConnection (UltraLite .NET provider), which cannot be
// had here. The database file named by dbf= is an SQLite file opened through Mono.Data.Sqlite.
// Like UltraLite, Open never creates a database: a missing or unreadable file is an error.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.UltraLite
{
	public sealed class ULConnection : DbConnection
	{
		private readonly SqliteConnection _db = new SqliteConnection();
		private string _connectionString;

		public ULConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public override string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		/// <summary>The database file, from dbf= in the connection string.</summary>
		public override string DataSource
		{
			get
			{
				var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
				object dbf;
				return builder.TryGetValue("dbf", out dbf) ? (string)dbf : null;
			}
		}

		public override string Database { get { return DataSource; } }
		public override string ServerVersion { get { return SqliteConnection.SQLiteVersion; } }
		public override ConnectionState State { get { return _db.State; } }

		internal SqliteConnection Db { get { return _db; } }

		public override void Open()
		{
			string file = DataSource;
			if (!File.Exists(file))
				throw new ULException(ULSQLCode.CannotOpenDatabase, "Database file not found: " + file, null);
			// SQLite would take an empty file for a new database; it holds no database.
			if (new FileInfo(file).Length == 0)
				throw new ULException(ULSQLCode.NotADatabase, "Database file is empty: " + file, null);
			try
			{
				_db.ConnectionString = "Data Source=" + file;
				_db.Open();
				// Reading the schema checks the file is a usable database, as opening one does.
				using (var check = _db.CreateCommand())
				{
					check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
					check.ExecuteScalar();
				}
			}
			catch (SqliteException ex)
			{
				_db.Close();
				throw ULException.From(ex);
			}
		}

		public override void Close()
		{
			_db.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_db.Dispose();
			base.Dispose(disposing);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new ULCommand { Connection = this };
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			throw new NotSupportedException();
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}
	}
}
