/*
 * Keeps the service's local state in a password-protected SQLite file: one JSON record of account
 * and service settings in tbl_recNumber, and key/value rows in tbl_session. Every public method
 * first calls OpenConnection, which shares one static connection across calls and reopens it
 * whenever it is missing or not open. TestConnection or InitStorageFolder should run first so that
 * both tables exist. Updates to the JSON record read the current row, change one property, then
 * delete all rows and insert the new text. Errors are logged and swallowed, so callers see false,
 * null or no change instead of an exception.
 */
using Microsoft.Data.Sqlite;
using Microsoft.PointOfService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

internal sealed class LogHelper
{
    /// <summary>
    /// SQLite connection
    /// </summary>
    private static SqliteConnection ConnSqlite;
    static string ConnectionString = StringLookup.cb(-1183648520);
    /// <summary>
    /// Holds the raw string until OpenConnection replaces it with the built string that carries the
    /// mode and password.
    /// </summary>
    static string ConnUrl = ConnectionString;
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LogHelper));

    private static Dictionary<string, string> serverReferenceData = new Dictionary<string, string>();

    /// <summary>
    /// Test Connection Method
    /// </summary>
    /// <returns></returns>
    public static bool TestConnection()
    {
        // Short-circuits: if the open fails, CreateTable is not tried and the result is false.
        return OpenConnection() && CreateTable();
    }

    /// <summary>
    /// Close Connection
    /// </summary>
    public static void CloseConnection()
    {
        try
        {
            // When no connection was ever opened, this throws on null, and the catch below only
            // logs it.
            ConnSqlite.Close();
            ConnSqlite.Dispose();
            // Clears pooled handles so that the database file is released and the next open starts
            // a new physical connection.
            SqliteConnection.ClearAllPools();
            ConnSqlite = null;
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }

    }

    /// <summary>
    /// Create Connection
    /// </summary>
    /// <returns></returns>
    private static bool OpenConnection()
    {
        try
        {
            // Rebuilt on every call, so the password is read from HostUtilities.GetHardwareKey
            // each time. ReadWriteCreate creates the file when it does not exist.
            ConnUrl = new SqliteConnectionStringBuilder(ConnectionString)
            {
                Mode = SqliteOpenMode.ReadWriteCreate,
                Password = HostUtilities.GetHardwareKey()
            }.ToString();

            // Reuses an open connection. It is replaced only when it is null or in any state other
            // than Open.
            if (ConnSqlite == null || ConnSqlite.State != ConnectionState.Open)
            {
                ConnSqlite = new SqliteConnection(ConnUrl);
                ConnSqlite.Open();
            }

            // Runs on every call, even when the connection was already open, so each public method
            // waits at least 300 ms.
            Thread.Sleep(300);
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Create Table
    /// </summary>
    /// <returns></returns>
    private static bool CreateTable()
    {
        try
        {
            // ID is an INTEGER PRIMARY KEY, so SQLite assigns it on insert. syncStatus is written
            // as 0 by every insert in this class.
            SqliteCommand cmdsql = new SqliteCommand("CREATE TABLE IF NOT EXISTS tbl_recNumber (ID INTEGER PRIMARY KEY, recNumber NVARCHAR(50),syncStatus INT)", ConnSqlite);
            cmdsql.ExecuteNonQuery();
            // Key is the primary key, so each key, such as WMSSession, has at most one row.
            cmdsql = new SqliteCommand("CREATE TABLE IF NOT EXISTS tbl_session (Key NVARCHAR(15) PRIMARY KEY, Val NVARCHAR(50))", ConnSqlite);
            cmdsql.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
            return false;
        }

        return true;
    }

    public static void Reset()
    {
        try
        {
            // The result is ignored. If the open fails, the deletes below throw and are only
            // logged.
            OpenConnection();
            SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_session", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
            cmdUpdate = new SqliteCommand("DELETE FROM tbl_recNumber", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void ClearRecNumberTbl(String recNumber)
    {
        try
        {
            // Empties all of tbl_session before the targeted delete, not only rows tied to this
            // recNumber.
            ClearSession();
            OpenConnection();
            SqliteCommand cmdUpdate = new SqliteCommand("delete FROM tbl_recNumber where recNumber = @recNumber", ConnSqlite);
            // A null argument becomes an empty string, so it deletes rows whose recNumber is
            // exactly empty. Rows written by SaveSession hold a whole JSON text, so only an
            // identical string matches them.
            cmdUpdate.Parameters.AddWithValue("@recNumber", recNumber ?? string.Empty);
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);

        }
    }

    public static object ReadSession()
    {
        // Returns the first row found. With Key as primary key there is at most one match.
        SqliteDataReader sqlDataReader = default;
        try
        {
            OpenConnection();
            using SqliteCommand command = new SqliteCommand("SELECT * FROM tbl_session WHERE Key = 'WMSSession'", ConnSqlite);
            sqlDataReader = command.ExecuteReader();
            while (sqlDataReader.Read())
            {
                // DeserializeObject without a type yields a Newtonsoft token, such as a JObject,
                // for a JSON object.
                return JsonConvert.DeserializeObject(sqlDataReader["Val"].ToString());
            }
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
        // Reached when no WMSSession row exists or when the query fails.
        return null;
    }

    public static void ClearSession()
    {
        try
        {
            OpenConnection();
            SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_session", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void SaveSession()
    {
        try
        {
            ServiceDetails currentSession = AppConfig.GetServiceConfig();
            // With no current config, nothing is written and any existing record stays in place.
            if (currentSession != null)
            {
                DeleteRecNumbers();
                OpenConnection();

                // Builds the single JSON record: six properties taken from the current
                // ServiceDetails.
                JObject session_security = new JObject();
                session_security.Add(StringLookup.cb(-1183648139), currentSession.accountId);
                session_security.Add(StringLookup.cb(-1183648251), currentSession.password);
                session_security.Add(StringLookup.cb(-1183648209), currentSession.serviceKey);
                session_security.Add(StringLookup.cb(-1183648224), currentSession.key);
                session_security.Add(StringLookup.cb(-1183648051), currentSession.serviceKeyGenerated);
                session_security.Add(StringLookup.cb(-1183648038), currentSession.serviceData);

                // Deleting before the insert keeps tbl_recNumber at one row, which is what
                // ReadRecNumber relies on.
                SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_recNumber", ConnSqlite);
                cmdUpdate.ExecuteNonQuery();
                cmdUpdate = new SqliteCommand("INSERT INTO tbl_recNumber (recNumber,syncStatus) VALUES(@recNumber,0)", ConnSqlite);
                cmdUpdate.Parameters.AddWithValue("@recNumber", session_security.ToString());
                cmdUpdate.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static object ReadRecNumber()
    {
        SqliteDataReader sqlDataReader = default;
        try
        {
            OpenConnection();
            using SqliteCommand command = new SqliteCommand("SELECT * FROM tbl_recNumber", ConnSqlite);
            sqlDataReader = command.ExecuteReader();
            while (sqlDataReader.Read())
            {
                // Reads the first row only. The column name comes from the lookup, and its text is
                // parsed as JSON.
                return JsonConvert.DeserializeObject(sqlDataReader[StringLookup.cb(-1183648152)].ToString());
            }
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
            return null;
        }
        // Returned when the table is empty, for example after Reset or DeleteRecNumbers.
        return null;
    }


    public static void SaveRecNumber(string value)
    {
        try
        {
            // When no record exists this is null. The indexer assignment below then throws before
            // any delete, so the table is left unchanged and the error is logged.
            dynamic recNumber = ReadRecNumber();
            // Same lookup argument as the property that SaveSession fills from currentSession.key,
            // so this overwrites that value.
            recNumber[StringLookup.cb(-1183648224)] = value;
            OpenConnection();
            SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_recNumber", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
            // Replaces the whole record, so syncStatus goes back to 0 on every save.
            cmdUpdate = new SqliteCommand("INSERT INTO tbl_recNumber (recNumber,syncStatus) VALUES(@recNumber,0)", ConnSqlite);
            cmdUpdate.Parameters.AddWithValue("@recNumber", recNumber.ToString());
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void UpdateRecNumber(string data)
    {
        try
        {
            dynamic recNumber = ReadRecNumber();
            // Same lookup argument as the property SaveSession fills from serviceData, so this
            // replaces that value with the given text.
            recNumber[StringLookup.cb(-1183648038)] = data;
            OpenConnection();
            SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_recNumber", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
            cmdUpdate = new SqliteCommand("INSERT INTO tbl_recNumber (recNumber,syncStatus) VALUES(@recNumber,0)", ConnSqlite);
            cmdUpdate.Parameters.AddWithValue("@recNumber", recNumber.ToString());
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    /// <summary>
    /// Creates the folder under the temp folder that the service keeps its files in, then opens the
    /// database and creates its tables. False when either step fails.
    /// </summary>
    public static bool InitStorageFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.addressFilePath));
            return TestConnection();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
        return false;
    }

    /// <summary>
    /// Stores the printer settings as the WMSSession row that ReadSession reads.
    /// </summary>
    public static void SaveUIToDatabase(string printerSettings)
    {
        try
        {
            OpenConnection();
            // INSERT OR REPLACE overwrites an existing WMSSession row instead of failing on the
            // primary key.
            SqliteCommand cmdUpdate = new SqliteCommand("INSERT OR REPLACE INTO tbl_session (Key, Val) VALUES(@key, @val)", ConnSqlite);
            cmdUpdate.Parameters.AddWithValue("@key", "WMSSession");
            cmdUpdate.Parameters.AddWithValue("@val", printerSettings);
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

    public static void DeleteRecNumbers()
    {
        try
        {
            OpenConnection();
            // Removes every record. ReadRecNumber then returns null, and SaveRecNumber and
            // UpdateRecNumber store nothing until SaveSession writes a new record.
            SqliteCommand cmdUpdate = new SqliteCommand("DELETE FROM tbl_recNumber", ConnSqlite);
            cmdUpdate.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            HostUtilities.LogError(log, ex);
        }
    }

}
