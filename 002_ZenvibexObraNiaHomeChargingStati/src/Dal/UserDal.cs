/*
 * Reads and writes rows of the User table through a DbAccess connection. It looks users up by
 * identification, lists them with their recent charging counts, inserts and updates them, and
 * soft-deletes them by setting Status to 2. Both read queries exclude Status 2, so a deleted user
 * no longer appears in lookups or in the list. User 1 is left out of the list and DeleteUser
 * refuses it. Every method catches and logs its own exceptions and returns null, a possibly
 * partial list, or false instead of throwing. Some table and column names are wrapped by
 * Utils.DbObjectName before they are put into the SQL.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public static class UserDal
    {        
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();


        /// <summary>
        /// Returns the first non-deleted user whose identification type and code match, or null
        /// when none matches. Only UserId, Name, Status and CreatedOn are read from the row; the
        /// type and code are copied from the arguments.
        /// </summary>
        internal static User GetUserByIdentification(DbAccess dbAccess, string idCode, IdentificationTypeEnum idType)
        {
            User user = null;
            
            // The identification type is cast to int and joined into the SQL text, while the code
            // goes in as the single positional parameter. Status != 2 skips soft-deleted users.
            string sql = @"select UserId, Name, Status, CreatedOn 
                        from " + Utils.DbObjectName("User") + @"
                        where IdentificationTypeId = " + ((int)idType)  + @" and IdentificationCode = ? and " + Utils.DbObjectName("Status") + @" != 2";

            try
            {
                using (DbCommand dbCommand = dbAccess.GetCommand(sql))
                {
                    DbParameter paramIdCode = dbCommand.CreateParameter();
                    paramIdCode.DbType = System.Data.DbType.String;
                    paramIdCode.Direction = System.Data.ParameterDirection.Input;
                    paramIdCode.Size = 255;
                    // A null idCode is sent as an empty string rather than as DBNull.
                    paramIdCode.Value = idCode ?? "";
                    dbCommand.Parameters.Add(paramIdCode);

                    using (DbDataReader reader = dbAccess.ExecuteReader(dbCommand))
                    {
                        // Only the first row is read, and any further matching rows are ignored.
                        bool exists = reader.Read();
                        if (exists)
                        {
                            user = new User();
                            user.IdentificationCode = idCode; // PK so always exists
                            user.IdentificationType = idType; // PK so always exists
                            // Each column is checked for DBNull before it is read, so a null
                            // column leaves that User field at its default.
                            if (!reader.IsDBNull(0))
                                user.UserId = reader.GetInt32(0);
                            if (!reader.IsDBNull(1))
                                user.Name = reader.GetString(1);
                            if (!reader.IsDBNull(2))
                            {
                                try
                                {
                                    // Status is read as a 16-bit integer and cast to
                                    // UserStatusEnum. A read failure is logged here together with
                                    // the identification and then passed on to the outer handler.
                                    user.Status = (UserStatusEnum)reader.GetInt16(2);
                                }
                                catch (Exception e2)
                                {
                                    _log.ErrorException("Could not read Status for IdCode=" + idCode + " and type = " + idType, e2);
                                    // The outer catch logs the error again, and the method then
                                    // returns the User built so far: UserId and Name are filled
                                    // in, while Status and CreatedOn keep their defaults.
                                    throw;
                                }
                            }
                            if (!reader.IsDBNull(3))
                                user.CreatedOn = reader.GetDateTime(3);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are logged with an empty message. The method then returns user, which
                // is null unless the row had already started being read.
                _log.ErrorException("", e);
            }

            return user;
        }

        /// <summary>
        /// Lists every non-deleted user except UserId 1, ordered by UserId. Each entry carries the
        /// number of its charging records that started in the last 30 days. On error the method
        /// returns whatever rows were gathered so far, which may be none.
        /// </summary>
        internal static List<UserData> GetUsers(DbAccess dbAccess)
        {
            var result = new List<UserData>();
            try
            {
                // The correlated subquery counts the user's Charging rows whose Start is after the
                // one positional parameter, and aliases the count as Times. The outer where clause
                // drops user 1 and soft-deleted users.
                var sql = @"select UserId, " + Utils.DbObjectName("Name") + @", IdentificationTypeId, IdentificationCode, " + Utils.DbObjectName("Status") + @", CreatedOn, 
                                (SELECT Count(ChargingId)  
                                FROM Charging
                                where  " + Utils.DbObjectName("Start") + @" > ? and Charging.UserId =  " + Utils.DbObjectName("User") + @".UserId) as Times
                                from  " + Utils.DbObjectName("User") + @"
                                where userid != 1 and " + Utils.DbObjectName("Status") + @" != 2
                                order by userid";
                using (var dbCmd = dbAccess.GetCommand(sql))
                {
                    var p = dbCmd.CreateParameter();
                    p.DbType = System.Data.DbType.DateTime;
                    p.Direction = System.Data.ParameterDirection.Input;
                    // The cutoff is 30 days before the current UTC time. At noon UTC on the 31st
                    // of a month, charges started after noon on the 1st are counted.
                    p.Value = TimeZoneRules.NowUTC().AddDays(-30);
                    dbCmd.Parameters.Add(p);
                    using (DbDataReader reader = dbAccess.ExecuteReader(dbCmd))
                    {
                        // Each row produces one UserData even when some of its columns fail to
                        // read. Every field has its own try, so a bad column only logs and leaves
                        // that field at its default.
                        while (reader.Read())
                        {
                            var user = new UserData();
                            if (!reader.IsDBNull(0))
                            {
                                try
                                {
                                    user.UserId = reader.GetInt32(0);
                                }
                                catch (Exception e1)
                                {
                                    // UserId is not known yet at this point, so the log identifies
                                    // the row by its 1-based position, result.Count + 1.
                                    _log.ErrorException("Could not read UserId for record #" + (result.Count + 1), e1);
                                }
                            }
                            if (!reader.IsDBNull(1))
                            {
                                try
                                {
                                    user.Name = reader.GetString(1);
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not read Name for UserId=" + user.UserId, e1);

                                }
                            }
                            if (!reader.IsDBNull(2))
                            {
                                // GetInt32 is outside the try, so a failure reading this column
                                // ends the loop through the outer catch. Only the rows already
                                // added are then returned.
                                var type = reader.GetInt32(2);
                                try
                                {
                                    user.IdentificationType = (IdentificationTypeEnum)type;
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not convert IdentificationTypeId=" + type + " for UserId=" + user.UserId, e1);
                                }
                            }
                            if (!reader.IsDBNull(3))
                            {
                                try
                                {
                                    user.IdentificationCode = reader.GetString(3);
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not get IdentificationCode for UserId=" + user.UserId, e1);
                                }
                            }
                            if (!reader.IsDBNull(4))
                            {
                                try
                                {
                                    // Status is read as Int16, matching the Int16 parameter that
                                    // AddUser and UpdateUser use when writing it.
                                    user.Status = (UserStatusEnum)reader.GetInt16(4);
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not read Status for UserId=" + user.UserId, e1);
                                }
                            }
                            if (!reader.IsDBNull(5))
                            {
                                try
                                {
                                    user.CreatedOn = reader.GetDateTime(5);
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not read CreatedOn for UserId=" + user.UserId, e1);
                                }
                            }
                            if (!reader.IsDBNull(6))
                            {
                                try
                                {
                                    // Reads the Times subquery count. A read failure logs and
                                    // leaves UsageInLast30Days at its default.
                                    user.UsageInLast30Days = reader.GetInt32(6);
                                }
                                catch (Exception e1)
                                {
                                    _log.ErrorException("Could not read Times column for UserId=" + user.UserId, e1);
                                }
                            }
                            result.Add(user);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error outside the per-column handlers stops the reading, and the rows already
                // added are still returned.
                _log.ErrorException("", e);
            }
            return result;
        }

        /// <summary>
        /// Inserts a user with a new UserId of the current maximum plus one, ignoring user.UserId.
        /// Returns true only when exactly one row is inserted; any exception is logged and gives
        /// false.
        /// </summary>
        internal static bool AddUser(DbAccess dbAccess, User user)
        {
            bool result = false;
            try
            {
                // Status is not filtered, so the maximum also counts soft-deleted users and their
                // IDs are never reused.
                var sql = "select max(userid) from " + Utils.DbObjectName("User");
                var newUserId = 0;
                using (DbCommand dbCommand = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(dbCommand))
                    {
                        var exists = reader.Read();
                        if (exists)
                        {
                            // On an empty table max() returns NULL, so newUserId stays 0 and the
                            // first user gets UserId 1. With a maximum of 7, the new user gets 8.
                            if (!reader.IsDBNull(0))
                                newUserId = reader.GetInt32(0);
                        }
                    }
                }

                // Six positional parameters follow in this column order, so reordering the Add
                // calls would shift values into the wrong columns.
                sql = "insert into " + Utils.DbObjectName("User") + "(UserId, Name, IdentificationTypeId, IdentificationCode, " + Utils.DbObjectName("Status") + ", CreatedOn) VALUES (?, ?, ?, ?, ?, ?)";

                using (DbCommand dbCommand = dbAccess.GetCommand(sql))
                {
                    var p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.Int32;
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.Value = newUserId + 1;
                    dbCommand.Parameters.Add(p);

                    p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.String;
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.Size = 255;
                    p.Value = user.Name;
                    dbCommand.Parameters.Add(p);

                    // The identification type and Status are both sent as Int16 parameters that
                    // hold int values.
                    var identificationType = (int)user.IdentificationType;
                    p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.Int16;
                    p.Direction = System.Data.ParameterDirection.Input;                    
                    p.Value = identificationType;
                    dbCommand.Parameters.Add(p);

                    p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.String;
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.Size = 255;
                    p.Value = user.IdentificationCode;
                    dbCommand.Parameters.Add(p);


                    p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.Int16;
                    p.Direction = System.Data.ParameterDirection.Input;
                    p.Value = (int)user.Status;
                    dbCommand.Parameters.Add(p);


                    p = dbCommand.CreateParameter();
                    p.DbType = System.Data.DbType.DateTime;
                    p.Direction = System.Data.ParameterDirection.Input;
                    // CreatedOn is taken from the caller as given; it is not set here.
                    p.Value = user.CreatedOn;
                    dbCommand.Parameters.Add(p);

                    int rows = dbAccess.ExecuteNonQuery(dbCommand);

                    if (rows == 1)
                        result = true;
                    else
                        result = false;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Overwrites Name, identification type, identification code and Status on the row with
        /// user.UserId, leaving CreatedOn untouched. Returns true only when exactly one row
        /// changes.
        /// </summary>
        internal static bool UpdateUser(DbAccess dbAccess, User user)
        {
            bool result = false;
            // updateSql is declared outside the try so that the catch can log the statement text.
            string updateSql = "";
            try
            {
                // A UserId of zero or less is logged and rejected before any SQL runs.
                if (user.UserId<=0)
                {
                    _log.Error("UpdateUser: UserId was " + user.UserId);
                    return false;
                }
                // The parameters are positional: the four new values come first and UserId for the
                // where clause comes last, matching the Add order below.
                updateSql = "update " + Utils.DbObjectName("User") + " set "
                    + Utils.DbObjectName("Name") + " = ?, "
                    + "IdentificationTypeId = ?, "
                    + "IdentificationCode = ?, "
                    + Utils.DbObjectName("Status") + " = ? "
                    + "where UserId = ?";

                using (DbCommand dbCommand = dbAccess.GetCommand(updateSql))
                {
                    DbParameter paramName = dbCommand.CreateParameter();
                    paramName.DbType = System.Data.DbType.String;
                    paramName.Direction = System.Data.ParameterDirection.Input;
                    paramName.Size = 255;
                    paramName.Value = user.Name;
                    dbCommand.Parameters.Add(paramName);

                    int type = (int)user.IdentificationType;
                    DbParameter paramIdType = dbCommand.CreateParameter();
                    paramIdType.DbType = System.Data.DbType.Int16;
                    paramIdType.Direction = System.Data.ParameterDirection.Input;                    
                    paramIdType.Value = type;
                    dbCommand.Parameters.Add(paramIdType);

                    DbParameter paramIdCode = dbCommand.CreateParameter();
                    paramIdCode.DbType = System.Data.DbType.String;
                    paramIdCode.Direction = System.Data.ParameterDirection.Input;
                    paramIdCode.Size = 255;
                    paramIdCode.Value = user.IdentificationCode;
                    dbCommand.Parameters.Add(paramIdCode);

                    DbParameter paramStatus = dbCommand.CreateParameter();
                    paramStatus.DbType = System.Data.DbType.Int16;
                    paramStatus.Direction = System.Data.ParameterDirection.Input;                    
                    paramStatus.Value = (int)user.Status;
                    dbCommand.Parameters.Add(paramStatus);

                    DbParameter paramUserId = dbCommand.CreateParameter();
                    paramUserId.DbType = System.Data.DbType.Int32;
                    paramUserId.Direction = System.Data.ParameterDirection.Input;                    
                    paramUserId.Value = user.UserId;
                    dbCommand.Parameters.Add(paramUserId);

                    int rows = dbAccess.ExecuteNonQuery(dbCommand);
                    // Zero affected rows, for instance for a UserId that does not exist, gives
                    // false without an exception.
                    if (rows==1)
                        result=true;
                    else
                        result=false;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("updateSql = " + updateSql, e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Soft-deletes a user by setting Status to 2, which the read queries above filter out; the
        /// row itself stays in the table. UserId 1 is refused before any SQL runs.
        /// </summary>
        internal static bool DeleteUser(DbAccess dbAccess, int userId)
        {
            bool result = false;
            if (userId == 1)
            {
                return false;
            }
            try
            {
                var sql = "update " + Utils.DbObjectName("User") + " set " + Utils.DbObjectName("Status") + " = 2 where UserId = ?";
                                
                using (DbCommand dbCommand = dbAccess.GetCommand(sql))
                {
                    var paramUserId = dbCommand.CreateParameter();
                    paramUserId.DbType = System.Data.DbType.Int32;
                    paramUserId.Direction = System.Data.ParameterDirection.Input;                    
                    paramUserId.Value = userId;
                    dbCommand.Parameters.Add(paramUserId);

                    int rows = dbAccess.ExecuteNonQuery(dbCommand);
                    // An unknown id updates zero rows and returns false. An already deleted user
                    // still matches one row and returns true.
                    if (rows == 1)
                        result = true;
                    else
                        result = false;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                result = false;
            }
            return result;
        }

    }
}
