/*
 * Keeps one process-wide list of blocked identifications, each a type plus an ID string. The list
 * is loaded once from an XML file on flash and rewritten in full after every change. The Current
 * property builds the single instance on first use, and its constructor reads the file. Add and
 * Remove edit the list under _lockBlackList and then call WriteToFile, which serializes it under
 * _lockCurrent. IsBlacklisted only reads the in-memory list, so the file is read only at first
 * access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Xml.Serialization;
using System.IO;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
	class UserBlackList
	{
		#region fields
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		private static object _lockCurrent = new object();
		private List<Identification> _blackList = new List<Identification>();
		private object _lockBlackList = new object();
		#endregion fields

		#region current setting singleton
		private static UserBlackList _current = null;
		public static UserBlackList Current
		{
			get
			{
				// Double-checked locking: the outer test skips the lock on most reads, and the
				// inner test stops two threads that both saw null from building two instances.
				if (_current == null)
				{
					lock (_lockCurrent)
					{
						if (_current == null) _current = new UserBlackList();
					}
				}
				return _current;
			}
		}//Current
		#endregion current setting singleton

		#region constructor
		private UserBlackList()
		{
			// This runs while the Current getter holds _lockCurrent; LoadUserBlackList takes that
			// lock again, which C# allows because a thread may re-enter a lock it already holds.
			_blackList = LoadUserBlackList();
		}
		#endregion constructor

		#region static methods
		private static List<Identification> LoadUserBlackList()
		{
			lock (_lockCurrent)
			{
				// A missing file is not an error: the list simply starts empty.
				if (!File.Exists(@"NANDFlash/Zenvibex/UserBlackList.xml")) return new List<Identification>();
				FileStream fs = null;
				List<Identification> result = null;
				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(List<Identification>));
					fs = File.OpenRead(@"NANDFlash/Zenvibex/UserBlackList.xml");
					result = ser.Deserialize(fs) as List<Identification>;
				}
				catch (Exception exp)
				{
					_log.ErrorException("", exp);
					// Any read or parse failure is logged and yields an empty list, so a damaged
					// file never stops construction.
					result = new List<Identification>();
				}
				finally
				{
					if (fs != null) fs.Close();
				}
				return result;
			}
		}
		#endregion Static Methods

		#region public methods
		public void WriteToFile(ZenvibexLogger log)
		{
			lock (_lockCurrent)
			{
				// Registers this instance as the singleton before saving.
				_current = this;

				StreamWriter writer = null;
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(List<Identification>));
					// File.CreateText truncates any existing file, so the whole list is rewritten
					// each time.
					writer = File.CreateText(@"NANDFlash/Zenvibex/UserBlackList.xml");
					serializer.Serialize(writer, _blackList);
					writer.Flush();
				}
				catch (Exception exp)
				{
					log.ErrorException("", exp);
				}
				finally
				{
					if (writer != null)
						writer.Close();
				}
			}
		}

		public bool IsBlacklisted(IdentificationType identificationType, string ID)
		{
			lock (_lockBlackList)
			{
				// The match is exact and case-sensitive on both the identification type and the ID
				// string.
				Identification ident = _blackList.Where(a => a.IdentificationType == identificationType && a.ID == ID).FirstOrDefault();
				if (ident == null)
					return false;
				else 
					return true;
			}
		}

		public void Add(IdentificationType identificationType, string ID)
		{
			if (String.IsNullOrEmpty(ID)) throw new ArgumentException("ID cannot be null or empty string");

			lock (_lockBlackList)
			{
				// A duplicate pair is ignored: nothing is added, written or logged.
				Identification ident = _blackList.Where(a => a.IdentificationType == identificationType && a.ID == ID).FirstOrDefault();
				if (ident == null)
				{
					_blackList.Add(new Identification() { IdentificationType = identificationType, ID = ID });
					WriteToFile(_log);
					_log.Warn("BlackList: added {0} number: {1}", identificationType.ToString(), ID);
				}
			}
		}

		public void Remove(IdentificationType identificationType, string ID)
		{
			lock (_lockBlackList)
			{				
				// Only the first matching entry is removed and the loop breaks right after; if
				// nothing matches, the file is left untouched.
				for (int i = 0; i < _blackList.Count; i++)
				{
					if (_blackList[i].IdentificationType == identificationType && _blackList[i].ID == ID)
					{
						_blackList.RemoveAt(i);
						WriteToFile(_log);
						_log.Warn("BlackList: removed {0} number: {1}", identificationType.ToString(), ID);
						break;
					}
				}
			}
		}
		#endregion public methods
	}
}
