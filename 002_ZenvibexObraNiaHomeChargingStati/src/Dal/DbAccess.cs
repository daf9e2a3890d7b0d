using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data.Common;
using System.Data;
using iAnywhere.Data.UltraLite;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
	/// <summary>
	/// Each instance owns one UltraLite connection. _openConnectionsCount is shared across all
	/// instances. After corruption is detected and the database cannot be replaced, _isCorrupted
	/// makes the query methods return null or -1 instead of running.
	/// </summary>
	class DbAccess : IDisposable
	{
		#region fields
		private const string ConnectionString = "START=\\Windows\\uleng12.exe;dbf=NANDFlash/Zenvibex/ChStat.udb;cache_size=512K;UID=DBA;PWD=<password>";
		/// <summary>
		/// The same as ConnectionString without the password, so it can be written to the log.
		/// </summary>
		private const string ConnectionStringForLog = "START=\\Windows\\uleng12.exe;dbf=NANDFlash/Zenvibex/ChStat.udb;cache_size=512K;UID=DBA";
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		private DbConnection _connection = null;
		private static int _openConnectionsCount = 0;
		private object _objLock = new object();
		private bool _isCorrupted = false;
		#endregion fields

		public static int OpenConnectionsCount { get { return _openConnectionsCount; } }

		#region constructor
		/// <summary>
		/// initializes a new instance of DbAccess.
		/// </summary>
		public DbAccess()
		{
			Open("constructor");
		}
		#endregion constructor

		private void Open(string caller)
		{
			if (_isCorrupted)
				return;

			lock (_objLock)
			{
				_log.Info("Opening database from " + caller);
				bool continueTrying = false;
				bool triedReplacingDB = false;
				// The loop exits once the connection opens. It retries at most once after a
				// corrupted database is replaced; a second failure rethrows.
				while (!continueTrying)
				{
					try
					{
						if (_connection == null)
						{
							_connection = new iAnywhere.Data.UltraLite.ULConnection(ConnectionString);
						}
						// The counter is incremented only when this call actually opens the
						// connection, which keeps it balanced with the decrement in Close.
						if (_connection.State != ConnectionState.Connecting && _connection.State != ConnectionState.Open)
						{
							_connection.Open();
							Interlocked.Increment(ref _openConnectionsCount);
						}
						continueTrying = true;
						_log.Info("Database opened successfuly");
					}
					catch (ULException ex)
					{
						_log.Error("Can't open connection to database (NativeError: {0}). Connection string: {1} Exception: {2}", ex.NativeError, ConnectionStringForLog, ex.ToString());
						if (triedReplacingDB)
						{
							_log.Error("We already tried to solve the problem by switching the corrupted DB with the original one");
							throw;
						}
						if (IsDbCorrupted(ex))
						{
							// Closes before replacement so the database file is not held open
							// while Utils.ReplaceDatabase swaps it.
							Close();
							if (Utils.ReplaceDatabase(_log))
							{
								_isCorrupted = false;
								triedReplacingDB = true;
								continue;
							}
							else
							{
								_log.Error("Throwing exception because ReplaceDatabase failed");
								throw;
							}
						}
						_log.Error("Throwing exception because database cannot be opened and doesn't fit the profile of a corrupted DB");
						throw;
					}
					catch (Exception ex)
					{
						_log.Error("Can't open connection to database. Connection string: " + ConnectionStringForLog + ex.ToString());
						throw;
					}
				}
			}
		}

		#region public methods
		/// <summary>
		/// Closes the connection to the database if it's open.
		/// </summary>
		public void Close()
		{
			// Becomes a no-op once disposed, so repeated Dispose calls do not decrement the
			// counter again.
			if (_disposed)
				return;

			lock (_objLock)
			{
				try
				{
					if (_connection != null && _connection.State != ConnectionState.Closed)
					{
						_connection.Dispose();
						_connection = null;
						Interlocked.Decrement(ref _openConnectionsCount);
						_log.Info("DbAccess closed. Remaining connections: " + _openConnectionsCount);
					}
				}
				catch (Exception ex)
				{
					_log.Error("Error while closing connection to database. " + ex.ToString());
				}
			}
		}

		public DbCommand GetCommand(string sql)
		{
			// Returns null when the database is flagged corrupted, so callers must check for null.
			if (_isCorrupted)
				return null;

			DbCommand cmd;
			try
			{
				cmd = _connection.CreateCommand();
				cmd.CommandText = sql;
				cmd.CommandType = CommandType.Text;
				return cmd;
			}
			catch (ULException ex)
			{
				_log.Error("Error while creating command {0}: (NativeError: {1}) {2}", sql, ex.NativeError, ex.ToString());
				if (IsDbCorrupted(ex))
				{
					Close();
					// It's important to replace database here, not only at Open()
					if (Utils.ReplaceDatabase(_log))
					{
						_isCorrupted = false;
						Open("GetCommand");
					}
					else
						return null;
				}
				// Even after a successful replacement the original exception is rethrown. The
				// caller must retry on the reopened connection.
				throw;
			}
			catch (Exception ex)
			{
				_log.Error("Error while creating command {0}: {1}", sql, ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Sets _isCorrupted as a side effect. Any code not listed here clears the flag.
		/// </summary>
		private bool IsDbCorrupted(ULException ex)
		{
			switch ((int)ex.NativeError)
			{
				case -602://-602: Transaction log full
				case -108://-108: Disk is full
				case -1186://-1186: You exceeded the database maximum size. Unable to grow database file larger than 500MB. Max Database size - SAP
				case -1185:// -1185: You exceeded the database maximum size. Maximum file size exceeded for db. Unable to grow database file larger than 2GB
				case -301:// -301: (General database error) 
				case -645:// -645: The file is damaged, and the database cannot be started.
				case -305:// -305: Can not open database file 
				case -1006:// -1006: Invalid install_id Database install database is not valid. Source - SAP. 
				case -1004:// -1004: Database is newer version OR Invalid file format database_only, 
				case -1112:// -1112: Attempt to access an invalid database page (index: %1, name: )
				case -1005:// -1005: Cannot start engine database .udb is not valid database
				case -1132:// -1132: Data file is damaged
				case -309:
				case -954://Index is corrupted
				case -934:
				case -105: //Out of memory? It happened while starting from EXE without changing the current directory, so it could not find the connection string.                
					_isCorrupted = true;
					_log.Error("Error {0} indicates a corrupted database.", ex.NativeError);
					return true;
				default:
					_log.Info("NativeError {0} suggests that database isn't corrupted", ex.NativeError);
					_isCorrupted = false;
					return false;
			}
		}

		/// <summary>
		/// Runs the statement and returns the number of affected records. 
		/// Since the connection is closed after every time the function runs, 
		/// you have to pass an instance of DbCommand rather than a string.
		/// SQLCommand is recerated and disposed after every run.
		/// </summary>
		public int ExecuteNonQuery(DbCommand sqlCommand)
		{
			// Returns -1 here to signal that the database is unusable, not a real count of
			// affected rows.
			if (_isCorrupted)
				return -1;

			try
			{
				// Binds the command to the current connection, which may differ after a database
				// replacement.
				sqlCommand.Connection = _connection;
				return sqlCommand.ExecuteNonQuery();
			}
			catch (ULException ex)
			{
				_log.Error("Error during ExecuteNonQuery {0}: (NativeError: {1}) {2}", sqlCommand.CommandText, ex.NativeError, ex.ToString());
				if (IsDbCorrupted(ex))
				{
					Close();
					// It's important to replace database here, not only at Open()
					if (Utils.ReplaceDatabase(_log))
					{
						_isCorrupted = false;
						Open("ExecuteNonQuery");
					}
					else
						throw;
				}
				throw;
			}
			catch (Exception ex)
			{
				_log.Error("Error during ExecuteNonQuery " + sqlCommand.CommandText + ": " + ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// Executes the command, returning a single value from the database. 
		/// Since the connection is closed after every time the function 
		/// runs, you have to pass an instance of DbCommand rather than a 
		/// string. SQLCommand is recerated and disposed after every run.
		/// </summary>
		public Object ExecuteScalar(DbCommand sqlCommand)
		{
			if (_isCorrupted)
				return null;

			try
			{
				sqlCommand.Connection = _connection;
				return sqlCommand.ExecuteScalar();
			}
			catch (ULException ex)
			{
				_log.Error("Error during ExecuteScalar {0}: (NativeError: {1}) {2}", sqlCommand.CommandText, ex.NativeError, ex.ToString());
				if (IsDbCorrupted(ex))
				{
					Close();
					// It's important to replace database here, not only at Open()
					if (Utils.ReplaceDatabase(_log))
					{
						_isCorrupted = false;
						Open("ExecuteScalar");
					}
					else
						throw;
				}
				throw;
			}
			catch (Exception ex)
			{
				_log.Error("Error during ExecuteScalar " + sqlCommand.CommandText + ": " + ex.ToString());
				throw;
			}
		}

		public DbDataReader ExecuteReader(DbCommand sqlCommand)
		{
			if (_isCorrupted)
				return null;

			try
			{
				sqlCommand.Connection = _connection;
				// The caller owns the returned reader and must close it before running other
				// commands on this connection.
				return sqlCommand.ExecuteReader();
			}
			catch (ULException ex)
			{
				_log.Error("Error during ExecuteReader {0}: (NativeError: {1}) {2}", sqlCommand.CommandText, ex.NativeError, ex.ToString());
				if (IsDbCorrupted(ex))
				{
					Close();
					// It's important to replace database here, not only at Open()
					if (Utils.ReplaceDatabase(_log))
					{
						_isCorrupted = false;
						Open("ExecuteReader");
					}
					else
						throw;
				}
				throw;
			}
			catch (Exception ex)
			{
				_log.Error("Error during ExecuteReader " + sqlCommand.CommandText + ": " + ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// returns dr.GetString(column) if the value isn't a DBNull. If the value is DBNull, returns NULL
		/// </summary>        
		public static string ReadString(DbDataReader dr, int column)
		{
			return dr.IsDBNull(column) ? null : dr.GetString(column);
		}

		/// <summary>
		/// if the value is DBNull, returns NULL
		/// </summary>        
		public static int? ReadInt32(DbDataReader dr, int column)
		{
			int? value = null;
			if (!dr.IsDBNull(column))
				value = dr.GetInt32(column);
			return value;
		}

		public static long? ReadInt64(DbDataReader dr, int column)
		{
			long? value = null;
			if (!dr.IsDBNull(column))
				value = dr.GetInt64(column);
			return value;
		}

		internal static bool? ReadBoolean(DbDataReader dr, int column)
		{
			bool? value = null;
			if (!dr.IsDBNull(column))
				value = dr.GetBoolean(column);
			return value;
		}

		internal static byte? ReadByte(DbDataReader dr, int column)
		{
			byte? value = null;
			if (!dr.IsDBNull(column))
				value = dr.GetByte(column);
			return value;
		}
		#endregion public methods

		#region IDisposable member
		private bool _disposed = false;

		public void Dispose()
		{
			// Calls Close before the disposed flag is set, because Close does nothing once
			// _disposed is true.
			Close();
			Dispose(true);
		}

		~DbAccess()
		{
			// The finalizer path also calls Close, so the shared counter drops even for instances
			// that were never disposed.
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!_disposed)
			{
				// Call the appropriate methods to clean up unmanaged resources here.
				// If disposing is false, only the following code is executed.
				Close();
				_disposed = true;
			}
			// Take yourself off the Finalization queue to prevent finalization code for this object from executing a second time.
			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}
		#endregion IDisposable member
	}
}
