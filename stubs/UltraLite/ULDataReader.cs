// Stand-in for iAnywhere.Data.UltraLite.ULDataReader (UltraLite .NET provider), which cannot be
// had here. Reads SQLite results; whole numbers come back as Int32 (the type of UltraLite's int
// columns, COUNT and MAX of them) whenever they fit, instead of SQLite's Int64.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.UltraLite
{
	public sealed class ULDataReader : DbDataReader
	{
		private readonly SqliteCommand _command;
		private readonly SqliteDataReader _reader;

		internal ULDataReader(SqliteCommand command, SqliteDataReader reader)
		{
			_command = command;
			_reader = reader;
		}

		public override bool Read()
		{
			try
			{
				return _reader.Read();
			}
			catch (SqliteException ex)
			{
				throw ULException.From(ex);
			}
		}

		public override bool NextResult()
		{
			try
			{
				return _reader.NextResult();
			}
			catch (SqliteException ex)
			{
				throw ULException.From(ex);
			}
		}

		public override object GetValue(int ordinal)
		{
			object value = _reader.GetValue(ordinal);
			// A COUNT(*) of 42 arrives from SQLite as the long 42 and is returned as the int 42. A
			// long outside the Int32 range, such as 3000000000, is returned unchanged as Int64.
			if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
				return (int)(long)value;
			return value;
		}

		public override int GetValues(object[] values)
		{
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++)
				values[i] = GetValue(i);
			return n;
		}

		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

		public override void Close()
		{
			_reader.Close();
			_command.Dispose();
		}

		public override int Depth { get { return _reader.Depth; } }
		public override int FieldCount { get { return _reader.FieldCount; } }
		public override bool HasRows { get { return _reader.HasRows; } }
		public override bool IsClosed { get { return _reader.IsClosed; } }
		public override int RecordsAffected { get { return _reader.RecordsAffected; } }
		public override bool GetBoolean(int ordinal) { return _reader.GetBoolean(ordinal); }
		public override byte GetByte(int ordinal) { return _reader.GetByte(ordinal); }
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override char GetChar(int ordinal) { return _reader.GetChar(ordinal); }
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
		public override string GetDataTypeName(int ordinal) { return _reader.GetDataTypeName(ordinal); }
		public override DateTime GetDateTime(int ordinal) { return _reader.GetDateTime(ordinal); }
		public override decimal GetDecimal(int ordinal) { return _reader.GetDecimal(ordinal); }
		public override double GetDouble(int ordinal) { return _reader.GetDouble(ordinal); }
		public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
		/// <summary>
		/// GetFieldType and the typed getters go straight to SQLite and skip the Int32 narrowing
		/// that GetValue and the indexers apply.
		/// </summary>
		public override Type GetFieldType(int ordinal) { return _reader.GetFieldType(ordinal); }
		public override float GetFloat(int ordinal) { return _reader.GetFloat(ordinal); }
		public override Guid GetGuid(int ordinal) { return _reader.GetGuid(ordinal); }
		public override short GetInt16(int ordinal) { return _reader.GetInt16(ordinal); }
		public override int GetInt32(int ordinal) { return _reader.GetInt32(ordinal); }
		public override long GetInt64(int ordinal) { return _reader.GetInt64(ordinal); }
		public override string GetName(int ordinal) { return _reader.GetName(ordinal); }
		public override int GetOrdinal(string name) { return _reader.GetOrdinal(name); }
		public override DataTable GetSchemaTable() { return _reader.GetSchemaTable(); }
		public override string GetString(int ordinal) { return _reader.GetString(ordinal); }
		public override bool IsDBNull(int ordinal) { return _reader.IsDBNull(ordinal); }
	}
}
