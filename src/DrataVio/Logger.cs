/*
 * Writes timestamped lines to a single text file through static members. LogFilePath must be set
 * before init. init enables logging only when the LoggingEnabled property is "1" and the file's
 * folder exists or can be created, and it recreates the file empty. Each Log call then appends one
 * line, opening and closing the file every time.
 */
using System;
using System.IO;

namespace DrataVio
{
    public class Logger
    {
        #region Property Declaration
        /// <summary>
        /// The empty default makes init disable logging until a path is set.
        /// </summary>
        protected static string strLogFilePath = string.Empty;

        public static string LogFilePath
        {
            get { return strLogFilePath; }
            set { strLogFilePath = value; }
        }


        private static StreamWriter sw = null;

        /// <summary>
        /// Stays false until init enables it, so Log calls made before init write nothing.
        /// </summary>
        private static Boolean bLoggingEnabled = false;
        #endregion

        public Logger()
        {
        }

        #region init
        /// <summary>
        /// This function initializes the log file.
        /// </summary>
        public static void init()
        {
            // Only the exact text "1" enables logging; a missing value, "0" or anything else
            // disables it.
            string loggingString = RTDProperties.getInstance().get("LoggingEnabled");
            if (null == loggingString || loggingString.Equals("0"))
                bLoggingEnabled = false;
            else if (loggingString.Equals("1"))
                bLoggingEnabled = true;
            else
                bLoggingEnabled = false;
            // The path checks override the property: an empty path or a folder that cannot be made
            // disables logging.
            if (strLogFilePath.Equals(string.Empty))
            {
                bLoggingEnabled = false;
            }
            else if (!CheckDirectory(strLogFilePath))
            {
                bLoggingEnabled = false;
            }
            else
            {
                {
                    // An existing log is deleted, so each init, and with it each new Controller,
                    // starts an empty file.
                    if (File.Exists(strLogFilePath))
                    {
                        File.Delete(strLogFilePath);
                    }
                    FileStream fslog = new FileStream(strLogFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    fslog.Close();
                }
            }
        }
        #endregion
        #region Log

        /// <summary>
        /// This function logs the message in the log file.
        /// </summary>
        public static bool Log(string logMessage)
        {
            // Returns true when logging is disabled and false after an attempted write or an
            // exception; the write's own result is not passed on.
            try
            {
                if (!bLoggingEnabled)
                    return true;
                WriteErrorLog(strLogFilePath, logMessage);
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool WriteErrorLog(string strPathName, string objException)
        {
            bool functionReturnValue = false;

            string strMessage = string.Empty;

            try
            {

                // Opens the file in append mode for every line and closes it after the flush, so
                // the file is not held open between calls.
                sw = new StreamWriter(strPathName, true);

                // Writing line to the log file
                sw.WriteLine("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] - " + objException);

                sw.Flush();
                sw.Close();

                functionReturnValue = true;
            }
            catch (Exception)
            {
                functionReturnValue = false;
            }
            return functionReturnValue;
        }

        private static bool CheckDirectory(string strLogPath)
        {
            try
            {
                // The folder is everything before the last backslash; a path without one gives -1,
                // Substring throws, and false disables logging.
                int iSlashPos = strLogPath.Trim().LastIndexOf("\\");
                string strDirPath = strLogPath.Trim().Substring(0, iSlashPos);
                if (!Directory.Exists(strDirPath))
                    Directory.CreateDirectory(strDirPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        } 
        #endregion
    }
}
