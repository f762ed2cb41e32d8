using System;
using System.IO;

namespace RendaRix.Lib
{
    /// <summary>
    /// Description of CLog.
    /// </summary>
	internal class CLog : IDisposable
	{

        #region Constant Definitions

        // Temproary Debug trace file directory name.
        const string CLOG_LOGFILE_PREFIX_DEFAULT = "Log";
        /// <summary>
        /// Path.Combine is given the documents folder and this name in the constructor.
        /// </summary>
        const string CLOG_LOGFILE_DIRECTORY = "LANVENOLogs";

        /// <summary>
        /// The size limit is 32 MiB. A log file larger than this is closed and a new one is started
        /// before the next line is written.
        /// </summary>
        const int CLOG_LOGFILE_MAX_SIZE = (1024 * 1024 * 32);
        #endregion ConstantDefinitions

        #region Static/Class Variables

        // Functionality for this class implemented as 
        // a singleton.
        static CLog m_pInstance;
        static readonly object m_instanceLock = new object();

        // for multithreading support...
        readonly CMutexAL _mutexClog = new CMutexAL();

        #endregion Static/Class Variables

        #region Local variables

        StreamWriter _logFile;

        char m_mbsLineBuf;  //buffer for formating 1 line mbs string.        
        string m_cLineBuf; //buffer for formating 1 unicode “string”.

        string _newFileHdr;

        string m_cPathTemp;

        string _logPath;
        string _filePrefix;

        #endregion Local variables
 
        #region Constructor

        /// <summary>
        /// Default Constructor.
        /// </summary>
        CLog()
        {
            _logFile = null;

            _newFileHdr = string.Empty;

            _filePrefix = CLOG_LOGFILE_PREFIX_DEFAULT;

            // The default location is the user's Documents folder. setLogPath can replace it
            // later.
            _logPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal); //C:\Users\<user>\Documents
            _logPath = Path.Combine(_logPath, CLOG_LOGFILE_DIRECTORY);

            makeLogDirectory();
        }

        #endregion Constructor

        #region Public functions

        /// <summary>
        /// The null check and the assignment are done under m_instanceLock.
        /// </summary>
        public static CLog getInstance() {
            lock (m_instanceLock) {
            if (m_pInstance == null) {

                //When this object is first created, the
                // dbg file directory should be created, if 
                // it doesn't already exist.  This is static
                // so it only happens once for the entire
                // application.
                m_pInstance = new CLog();
            }
            return m_pInstance;
            }
        }

        /// <summary>
        /// Disposes the shared instance and clears it, so the next getInstance call builds a new
        /// one.
        /// </summary>
        public void release() {

            if (m_pInstance != null)
                m_pInstance.Dispose();

            m_pInstance = null;
        }

        /// <summary>
        /// Writes error log data to a log file in the default 
        /// log directory.
        /// </summary>
        /// <param name="args">print format specifiers</param>
        /// <param name="pFormat">format</param>
        public void LogError(string pFormat, params object[] args) {

            // Every log call holds the mutex across rotation and writing. Lines from different
            // threads therefore never interleave.
            using (new MutexUse(_mutexClog)) {
                try {
                    // An empty or null format is ignored, and formatting errors are swallowed by
                    // the catch.
                    if (!String.IsNullOrEmpty(pFormat))
                        logData("ERROR", pFormat, args);
                } catch {
                    //does nothing, this should never happen.                
                }
            }
        }

        /// <summary>
        /// Writes info log data to a log file in the default 
        /// log directory.
        /// </summary>
        /// <param name="args">print format specifiers</param>
        /// <param name="pFormat">format</param>
        public void LogInfo(string pFormat, params object[] args) {

            using (new MutexUse(_mutexClog)) {
                try {
                    if (!String.IsNullOrEmpty(pFormat))
                        logData("INFO ", pFormat, args);
                } catch {
                    //does nothing, this should never happen.                
                }
            }
        }

        /// <summary>
        /// Writes trace log data to a log file in the default 
        /// log directory.
        /// </summary>
        /// <param name="args">print format specifiers</param>
        /// <param name="pFormat">format</param>
        public void LogTrace(string pFormat, params object[] args) {

            using (new MutexUse(_mutexClog)) {
                try {
                    if (!String.IsNullOrEmpty(pFormat))
                        logData("TRACE", pFormat, args);
                } catch {
                    //does nothing, this should never happen.                
                }
            }
        }

        /// <summary>
        /// Writes warning log data to a log file in the default 
        /// log directory.
        /// </summary>
        /// <param name="args">print format specifiers</param>
        /// <param name="pFormat">format</param>
        public void LogWarning(string pFormat, params object[] args) {

            using (new MutexUse(_mutexClog)) {
                try {
                    if (!String.IsNullOrEmpty(pFormat))
                        logData("WARN ", pFormat, args);
                } catch {
                    //does nothing, this should never happen.                
                }
            }
        }

        /// <summary>
        /// The new path only affects the next file that is opened. An already open file stays where
        /// it is.
        /// </summary>
        public void setLogPath(string pPath) {

            _logPath = pPath;
            makeLogDirectory();
        }

        /// <summary>
        /// The header is written only at the start of files opened later.
        /// </summary>
        public void setNewFileHeader(string pHdr) {

            _newFileHdr = pHdr;
        }
        #endregion Public functions

        #region Private functions

        /// <summary>
        /// Checks for the existance of the log file path.   If
        /// the path doesn't exist, it creates it.
        /// </summary>
        void makeLogDirectory() {

            //If the directory doesn't already exist, create it.
            Directory.CreateDirectory(_logPath);
        }

        /// <summary>
        /// Closes the current log file.
        /// </summary>
        void closeLogFile(string pReason="") {

            // Calling this with no open file does nothing, so openNewFile can always call it
            // first.
            if (_logFile != null) {

                DateTime timeNow = System.DateTime.Now;

                _logFile.WriteLine();
                _logFile.WriteLine();

                _logFile.Write("File Closed ");
                if (!String.IsNullOrEmpty(pReason)) {
                    
                    _logFile.Write(pReason + ' ');
                }

                // Writes the close stamp, which looks like "File Closed (File Too Large) at ...".
                _logFile.WriteLine(string.Format("at {0}", timeNow));

                _logFile.Close();
                _logFile = null;
            }

        }

        /// <summary>
        /// This function writes log data into the CLog
        /// text file buffer.
        /// </summary>
        /// <param name="vaList">variable arg list</param>
        /// <param name="pType">the message type:  INFO, WARNING, ERROR, TRACE</param>
        /// <param name="pStr">format string</param>
        /// <returns>returns zero on success</returns>
        uint logData(string pType, string pStr, params object[] vaList) {

            uint retval = 0;    //No Error by default.

            // if log file too large...reopen with new name...
            if (_logFile == null) {

                openNewFile();
            } else {

                if (logFileTooLarge()) {

                    closeLogFile("(File Too Large)");
                    openNewFile();
                }
            }

            // If the file could not be opened, the exception reaches the caller's catch and the
            // line is lost.
            if (_logFile != null) {

                //Captures the current date and time down to millisecond accuracy.
                DateTime timeNow = System.DateTime.Now;

                //Build a header string, consisting of timestamp + type (INFO, WARNING, ERROR)
                m_cLineBuf = string.Format("{0}.{1:000}, {2}, ", timeNow, timeNow.Millisecond, pType);

                //Write the header to the file.
                _logFile.Write(m_cLineBuf);
                 
                //Now format the variable argument list and write it to the file
                //as well.
                string wTmpStr = (vaList == null || vaList.Length == 0) ? pStr : string.Format(pStr, vaList);

                //Check to see if the '\n' character is in the string already...
                if (wTmpStr.Length > 0 && wTmpStr[wTmpStr.Length - 1] == '\n') {

                    //The caller has already added the line feed, so don't add one.
                    _logFile.Write(wTmpStr);
                } else {
                    //No line feed present, so add one.
                    _logFile.WriteLine(wTmpStr);
                }
            }
            return retval;
        }

        /// <summary>
        /// Returns true if the log file is larger than the maximum allowable 
        /// size (currently 32MB).
        /// </summary>
        bool logFileTooLarge() {

            bool retval = false;
            
            // The length is measured by seeking to the end. This relies on AutoFlush, so that
            // everything written is already in the stream.
            if (_logFile != null
                && _logFile.BaseStream.CanSeek
                && _logFile.BaseStream.Seek(0, SeekOrigin.End) > CLOG_LOGFILE_MAX_SIZE) {

                retval = true;
            }
            return retval;
        }

        /// <summary>
        /// Closes any open log file and creates a new one in the log
        /// directory, named in the format:\n
        /// Prefix_YYYYMMDD_HH.MM.SS.mmm.txt\n
        /// The new file header, if set, is written to the new file.
        /// </summary>
        /// <returns>the newly opened log file writer</returns>
        StreamWriter openNewFile() {

            //Close any currently open file.
            closeLogFile();

            //Captures the current date and time down to millisecond accuracy.
            DateTime timeNow = System.DateTime.Now;

            //Construct log file path and name.
            // -- Log_20160617_16.12.45.001.txt
            m_cPathTemp = Path.Combine(_logPath, 
                                        String.Format("{0}_{1:0000}{2:00}{3:00}_{4:00}.{5:00}.{6:00}.{7:000}.txt",
                                                        _filePrefix,
                                                        timeNow.Year, timeNow.Month, timeNow.Day,
                                                        timeNow.Hour, timeNow.Minute, timeNow.Second, timeNow.Millisecond)

                                    );

            // CreateText overwrites any file with the same name.
            _logFile = File.CreateText(m_cPathTemp);

            // Write the header string to the file...
            if (_logFile != null) {  

                // AutoFlush keeps the file complete if the process dies. It is also what makes the
                // size check accurate.
                _logFile.AutoFlush = true;

                if (!String.IsNullOrEmpty(_newFileHdr)) {

                    _logFile.Write(_newFileHdr);
                }
            }
            return _logFile;
        }
        #endregion Private functions

        #region IDisposable overrides

        public void Dispose()
        {
            // This takes a monitor lock on the CMutexAL object, not the underlying mutex that the
            // log methods acquire.
            lock (_mutexClog) {

                closeLogFile("(Shutting Down)");
            }
        }

        #endregion
    }
}
