using System;
using System.Data.SqlClient;
using VRAPIASM;

namespace VR2
{
    /// <summary>
    /// Database connection settings. authType 0 means SQL login, and any other value means Windows
    /// authentication. dbType 0 means a local or named SQLEXPRESS instance.
    /// </summary>
    public class DBServerSetting
    {
        public SqlConnection myConn;

        public int authType;

        public int dbType;

        public string sDBServer;
        public string sDBName;
        public string sUserName;
        public string sPassword;

        // Define table
        public string CallLogTableName;
        public string ChannelStatusTableName;

        public DBServerSetting()
        {
            this.myConn = null;
            this.authType = 0;
            this.dbType = 0;
            this.sDBServer = "";
            this.sDBName = "VR2";
            this.sUserName = "sa";
            this.sPassword = "";
            this.CallLogTableName = "calls";
            this.ChannelStatusTableName = "channels";
        }

        /// <summary>
        /// Copies only the connection fields; the open connection and the table names are left
        /// unchanged.
        /// </summary>
        public void CopyFrom(DBServerSetting db_set)
        {
            this.dbType = db_set.dbType;
            this.authType = db_set.authType;
            this.sDBServer = db_set.sDBServer;
            this.sDBName = db_set.sDBName;
            this.sUserName = db_set.sUserName;
            this.sPassword = db_set.sPassword;
        }

        /// <summary>
        /// Fills in "sa" when the user name is empty, which changes this object. Example: dbType 0
        /// with an empty server gives "Data Source=.\SQLEXPRESS;Initial Catalog=VR2;...". A
        /// negative dbType leaves Data Source empty.
        /// </summary>
        public string GetConnStr()
        {
            string connStr = "Data Source=";

            if (this.sUserName.Length == 0) this.sUserName = "sa";

            if (this.dbType == 0)
            {
                if (this.sDBServer.Length == 0)
                    connStr = connStr + ".\\SQLEXPRESS;Initial Catalog=";
                else
                    connStr = connStr + sDBServer + "\\SQLEXPRESS;Initial Catalog=";

            }
            else
                if (this.dbType >= 1)
            {
                connStr = connStr + sDBServer + ";Initial Catalog=";
            }

            if (sDBName.Length == 0) connStr = connStr + "digilog;";
            else connStr = connStr + sDBName + ";";

            if (this.authType == 0)
            {
                connStr = connStr + "User Id=" + sUserName + ";";
                connStr = connStr + "Password=" + sPassword + ";";
            }
            else
            {
                connStr = connStr + "Trusted_Connection=Yes;";
            }

            return connStr;
        }

        /// <summary>
        /// Returns false and leaves myConn null if the open fails, so IsDBConnected reports the
        /// failure.
        /// </summary>
        public bool ConnectDB()
        {
            string connStr = GetConnStr();
            this.myConn = new SqlConnection(connStr);

            try
            {
                myConn.Open();
            }
            catch (Exception e)
            {
                this.myConn = null;
                VRAPIEnv.Log(1, e.ToString());
                return false;
            }

            return true;

        }

        public bool DisconnectDB()
        {
            if (this.myConn != null)
            {
                try
                {
                    myConn.Close();
                }
                catch (Exception)
                { }

                this.myConn = null;
            }

            return true;
        }

        /// <summary>
        /// Reports only whether a connection object exists, not whether it is still open.
        /// </summary>
        public bool IsDBConnected()
        {
            return this.myConn == null ? false : true;
        }

        /// <summary>
        /// Opens its own short-lived connection. OBJECT_ID with 'U' matches only user tables, and
        /// the name may carry a schema prefix.
        /// </summary>
        private static bool TableExists(string tableNameAndSchema, string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                var command = new SqlCommand(
                @"IF OBJECT_ID(@tableName, 'U') IS NOT NULL SELECT 'true' ELSE SELECT 'false'"
                    , connection);
                command.Parameters.AddWithValue("@tableName", (object)tableNameAndSchema ?? string.Empty);
                command.CommandType = System.Data.CommandType.Text;
                connection.Open();
                bool exists = System.Convert.ToBoolean(command.ExecuteScalar());
                connection.Close();
                return exists;
            }
        }
        /// <summary>
        /// Creates whichever of the two tables is missing and uses myConn, so ConnectDB must
        /// succeed first. The table names are concatenated into DDL and must be valid SQL
        /// identifiers.
        /// </summary>
        public void TestTables()
        {

            if (TableExists(CallLogTableName, this.GetConnStr()) == false)
            {
                SqlCommand cmd = this.myConn.CreateCommand();
                cmd.CommandText = "CREATE TABLE " + CallLogTableName + "(ID bigint IDENTITY(1,1), ChanID INT NOT NULL, Succeed tinyint NULL, CallerIP varchar(80) NULL, CallerID varchar(80) NULL, CallerName varchar(80) NULL, CalleeIP varchar(80) NULL, CalleeID varchar(80) NULL, CalleeName varchar(80) NULL, TimeInit datetime NULL, TimeBegin datetime NULL, TimeEnd datetime NULL, Duration INT NULL, UniqueID varchar(150) NULL, RecordPath varchar(250) NULL, RecordFileNum int NULL, DIR TINYINT, DTMF varchar(100), VRType tinyint, ChanName varchar(100), PAssertedIdentity varchar(100), PChargingVector varchar(100), RemotePartyID varchar(100), SIPReason varchar(100), SIPDate varchar(100), CallerSIPUserAgent varchar(100), CalledSIPUserAgent varchar(100), SIPCallID varchar(200), AcceptLanguage varchar(100), XCaller varchar(100), LastSIPResponseCode varchar(100), CallerAudioCodec INT, CalledAudioCodec INT, CallerRTPAddr varchar(100), CalledRTPAddr varchar(100), ExtraInfo1 varchar(200), ExtraInfo2 varchar(200), ExtraInfo3 varchar(200))";
                cmd.ExecuteNonQuery();
            }

            if (TableExists(ChannelStatusTableName, this.GetConnStr()) == false)
            {
                SqlCommand cmd = this.myConn.CreateCommand();
                cmd.CommandText = "CREATE TABLE " + ChannelStatusTableName + "(ChanID SmallInt, CallerIP varchar(80) NULL, CallerID varchar(80) NULL, CalleeIP varchar(80) NULL, CalleeID varchar(80) NULL, TimeInit datetime NULL, TimeBegin datetime NULL, TimeEnd datetime NULL, UniqueID varchar(150) NULL, RecordPath varchar(250) NULL, DIR TINYINT, CallConnected TINYINT, ChanStatus TINYINT, ChanName varchar(100))";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
