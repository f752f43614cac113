/*
 * Writes error entries to the Windows event log, creating the caller's event source when it is not
 * yet registered.
 */
namespace Town.Log
{
    public class Error
    {
        #region "write log to windows log event"
        /// <summary>
        /// The entry goes to the log named sourceName + "Log", so source App writes to AppLog.
        /// Creating a source needs administrative rights.
        /// </summary>
        public static void Log(string sourceName, string message)
        {
            System.Diagnostics.EventLog log=null;
            if(!System.Diagnostics.EventLog.SourceExists(sourceName))
            {
                //创建日志源，在此之前应该创建日志系统
                System.Diagnostics.EventLog.CreateEventSource(sourceName,sourceName+"Log");
            }
            if(log==null)
            {
                log=new System.Diagnostics.EventLog(sourceName+"Log");
                log.Source=sourceName;
            }
            log.WriteEntry(message,System.Diagnostics.EventLogEntryType.Error);
            log.Dispose();
        }
        #endregion
    }
}
