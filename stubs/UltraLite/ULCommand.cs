// Stand-in for iAnywhere.Data.UltraLite.ULCommand (UltraLite .NET provider), which cannot be had
// here. Runs the station's UltraLite SQL on SQLite: the UltraLite forms SQLite lacks are
// rewritten just before running, and DateTime parameters are stored as fixed-width text
// (yyyy-MM-dd HH:mm:ss.ffffff) so equal times match and text order is time order.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.UltraLite
{
	public sealed class ULCommand : DbCommand
	{
		internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";

		// SELECT TOP n [START AT m] ... -> SELECT ... LIMIT n [OFFSET m-1]
		private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)(?:\s+START\s+AT\s+(\d+))?\s", RegexOptions.IgnoreCase);
		// DATEPART(year|month|day, x) -> CAST(strftime('%Y'|'%m'|'%d', x) AS INT)
		private static readonly Regex DatePart = new Regex(@"DATEPART\s*\(\s*(year|month|day)\s*,\s*([^()]+?)\s*\)", RegexOptions.IgnoreCase);
		private static readonly Dictionary<string, string> DatePartFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "year", "%Y" }, { "month", "%m" }, { "day", "%d" }
		};

		// Holds the parameter collection the caller fills; a fresh SQLite command is made per run.
		private readonly SqliteCommand _parameters = new SqliteCommand();
		private ULConnection _connection;

		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; }
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }

		protected override DbConnection DbConnection
		{
			get { return _connection; }
			set { _connection = (ULConnection)value; }
		}

		protected override DbParameterCollection DbParameterCollection { get { return _parameters.Parameters; } }
		protected override DbTransaction DbTransaction { get; set; }

		protected override DbParameter CreateDbParameter()
		{
			return _parameters.CreateParameter();
		}

		public override void Cancel() { }
		public override void Prepare() { }

		internal static string ToSqlite(string sql)
		{
			sql = DatePart.Replace(sql, m => "CAST(strftime('" + DatePartFormats[m.Groups[1].Value] + "', " + m.Groups[2].Value + ") AS INT)");
			Match top = Top.Match(sql);
			if (top.Success)
			{
				string limit = " LIMIT " + top.Groups[1].Value;
				if (top.Groups[2].Success)
					limit += " OFFSET " + (long.Parse(top.Groups[2].Value) - 1);
				sql = "SELECT " + sql.Substring(top.Length).TrimEnd() + limit;
			}
			return sql;
		}

		private SqliteCommand Build()
		{
			SqliteCommand cmd = _connection.Db.CreateCommand();
			cmd.CommandText = ToSqlite(CommandText);
			foreach (SqliteParameter p in _parameters.Parameters)
			{
				SqliteParameter q = cmd.CreateParameter();
				if (p.Value is DateTime)
				{
					q.DbType = DbType.String;
					q.Value = ((DateTime)p.Value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
				}
				else
				{
					q.DbType = p.DbType;
					q.Value = p.Value;
				}
				cmd.Parameters.Add(q);
			}
			return cmd;
		}

		public override int ExecuteNonQuery()
		{
			using (SqliteCommand cmd = Build())
			{
				try
				{
					return cmd.ExecuteNonQuery();
				}
				catch (SqliteException ex)
				{
					throw ULException.From(ex);
				}
			}
		}

		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			SqliteCommand cmd = Build();
			try
			{
				return new ULDataReader(cmd, cmd.ExecuteReader(behavior));
			}
			catch (SqliteException ex)
			{
				cmd.Dispose();
				throw ULException.From(ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_parameters.Dispose();
			base.Dispose(disposing);
		}
	}
}
