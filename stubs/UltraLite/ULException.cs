// Stand-in for iAnywhere.Data.UltraLite.ULException and ULSQLCode (UltraLite .NET provider),
// which cannot be had here. The database runs on SQLite (Mono.Data.Sqlite); its errors are
// turned into the SQLCODEs the station's code looks for.
using System;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.UltraLite
{
	public enum ULSQLCode
	{
		SqlError = -300,
		DiskFull = -108,
		CannotOpenDatabase = -305,
		DatabaseDamaged = -645,
		NotADatabase = -1005
	}

	public class ULException : DbException
	{
		public ULException(ULSQLCode nativeError, string message, Exception innerException)
			: base(message, innerException)
		{
			NativeError = nativeError;
		}

		public ULSQLCode NativeError { get; private set; }

		internal static ULException From(SqliteException ex)
		{
			ULSQLCode code;
			switch ((SQLiteErrorCode)((int)ex.ErrorCode & 0xFF))
			{
				case SQLiteErrorCode.Corrupt: code = ULSQLCode.DatabaseDamaged; break;
				case SQLiteErrorCode.NotADatabase: code = ULSQLCode.NotADatabase; break;
				case SQLiteErrorCode.Full: code = ULSQLCode.DiskFull; break;
				case SQLiteErrorCode.CantOpen:
				case SQLiteErrorCode.IOErr: code = ULSQLCode.CannotOpenDatabase; break;
				default: code = ULSQLCode.SqlError; break;
			}
			return new ULException(code, ex.Message, ex);
		}
	}
}
