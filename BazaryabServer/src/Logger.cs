/*
 * Writes one log row through the STP_D_NewLog procedure as soon as a Logger is constructed,
 * passing the text and a LogTypes value; a database failure throws from the constructor.
 */
using System.Data;

namespace Bazaryab_Server
{
    internal class Logger
    {
        string Log;
        LogTypes LogType;
        #region public methods
        public Logger(string log, LogTypes logtype)
        {
            this.Log = log;
            this.LogType = logtype;
            // No separate call is needed, because constructing the object is the write.
            InsertLog();
        }

        private void InsertLog()
        {
            MySqlCommand SQLComm = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_NewLog", CommandType.StoredProcedure);
            SQLComm.Parameters("Log", Log, "LogType", LogType);
            SQLComm.ExecuteNonQuery();
        }
        #endregion

        public enum LogTypes
        {
            InsertInvoiceHeader,
            InsertInvoiceDetail,
            InsertDocHeader,
            InsertDocDetail
        }

    }
}
