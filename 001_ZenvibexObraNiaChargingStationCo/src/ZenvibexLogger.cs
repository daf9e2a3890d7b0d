/*
 * Writes timestamped text lines from the whole program to dated files in a logs folder next to the
 * program, through one shared instance. SetLoggerName sets the level and the name used in file
 * names, and opens the file. The level methods filter by the static level and pass lines to Write.
 * Write formats each line, starts a new file when the day changes or about 500,000 characters have
 * been written, and appends the line. OpenFile and CloseFile manage the single StreamWriter. All
 * file work locks _lockFile, which is reentrant, so Write can call them while holding it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    public class ZenvibexLogger
    {
        /// <summary>
        /// A level method writes only when the current level is at or below its own value, so Warn
        /// drops Debug and Info lines and NoLogging drops all of them. All and info share the
        /// values of Debug and Info.
        /// </summary>
        public enum LevelEnum
        {
            Debug = 0,
            All = Debug,
            Info = 1,
            info = Info,
            Warn = 2,
            Error = 3,
            Fatal = 4,
            NoLogging = 5
        }

        private static ZenvibexLogger _instance            = null;
        private static Object      _lockInstance        = new Object();
        private object             _lockFile            = new Object();
        private static string      _application         = "Log";
        /// <summary>
        /// Static, so it applies to the shared instance; it starts at Debug, so every line is
        /// written until a level is set.
        /// </summary>
        private static LevelEnum   _logLevel            = LevelEnum.Debug;

        private bool         _isInitialized   = false;
        private StreamWriter _file            = null;
        /// <summary>
        /// Suffix of the current file name; rollovers within a day count up from it.
        /// </summary>
        private int          _fileCounter     = 0;
        /// <summary>
        /// Characters written to the current file, seeded with the file's byte length when it is
        /// opened; Write compares it with 500000.
        /// </summary>
        private long         _estimatedFileSize = 0;
        /// <summary>
        /// Time of the last line written; a different date in Write starts a new file.
        /// </summary>
        private DateTime     _lastWrite           = DateTime.Now;

        public static void SetLoggerName(string name, LevelEnum logLevel = LevelEnum.Debug)
        {
            Console.WriteLine($"*** SetLoggerName({name}, {logLevel})");

            try
            {
                _logLevel = logLevel;

                // Opening happens when the name changes or no file is open yet; calling again with
                // the same name only changes the level.
                if (_application != name || _instance == null || !_instance._isInitialized)
                {
                    _application = name;

                    if (_instance == null)
                        GetLogger();

                    // On a first call the file is opened; otherwise a file is already open under
                    // the old name, so it is closed and reopened under the new one. With NoLogging
                    // no file is opened, and _isInitialized stays false, so a later call with the
                    // same name still opens one.
                    if (_instance._isInitialized == false)
                    {
                        lock (_instance._lockFile)
                        {
                            if (logLevel != LevelEnum.NoLogging)
                            {
                                _instance.OpenFile(false, "From SetLoggerName");
                            }
                        }
                    }
                    else
                    {
                        lock (_instance._lockFile)
                        {
                            if (logLevel != LevelEnum.NoLogging)
                            {
                                _instance.CloseFile("SetLoggerName was called, _instance was not null");
                                _instance.OpenFile(false, "SetLoggerName was called, _instance was not null");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("*** " + ex);
            }
        }


        /// <summary>
        /// Double-checked: the outer test skips the lock once the instance exists, and the inner
        /// test stops two threads that both saw null from each creating one. No file is opened
        /// here; until SetLoggerName runs, Write sends lines to the console.
        /// </summary>
        public static ZenvibexLogger GetLogger()
        {
            if (_instance == null)
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                    {
                        Console.WriteLine("*** NEW LOGGER");
                        _instance = new ZenvibexLogger();
                    }
                }
            }

            return _instance;
        }


        /// <summary>
        /// After this, Write sends lines to the console until SetLoggerName opens a file again.
        /// </summary>
        public static void CloseLogger(string reason)
        {
            if (_instance != null)
                _instance.CloseFile("CloseLogger() called due to " + reason);
        }

        private ZenvibexLogger()
        {
        }

        /// <summary>
        /// The notice goes straight to Write, so it is logged at any level except NoLogging.
        /// </summary>
        public void SetLogLevel(LevelEnum level)
        {
            _logLevel = level;
            Write("Info ", "Log level: " + level.ToString());
        }

        /// <summary>
        /// The name is today's date, a dot, the logger name, an underscore, the counter and .txt;
        /// counter 3 under the default name ends in .Log_3.txt.
        /// </summary>
        private string GetFullFileName(string logBase, int counter)
        {
            string dateStr = DateTime.Now.ToString("yyyy-MM-dd") + "." + _application + "_";
            string filename = dateStr + counter + ".txt";
            string path     = Path.Combine(logBase, filename);
            return path;
        }

        private void OpenFile(bool forceNew, string reason)
        {
            if (_logLevel == LevelEnum.NoLogging)
                return;

            lock (_lockFile)
            {
                if (_file != null)
                    _file.Close();

                _estimatedFileSize = 0;

                string logBase = Path.Combine(GetApplicationPath(), "logs");

                _isInitialized = false;

                // forceNew moves to the next counter and is used for rollovers; otherwise the
                // counter is found by scanning today's files.
                if (forceNew)
                {
                    _fileCounter++;
                }
                else
                {
                    _fileCounter = 0;
                    // Checks suffixes from 1 upward and stops at the first missing one. If _1 is
                    // missing, the counter drops to 0, so a restart keeps appending to _0. If _1
                    // and _2 exist, it stops at 3 and starts a new file rather than appending to
                    // _2.
                    for (int i = 0; i < 2000; ++i)
                    {
                        try
                        {
                            if (!Directory.Exists(logBase))
                                Directory.CreateDirectory(logBase);
                            _fileCounter++;
                            var path = GetFullFileName(logBase, _fileCounter);
                            if (!File.Exists(path))
                            {
                                if (_fileCounter == 1)
                                    _fileCounter--;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }
                }

                try
                {
                    if (!Directory.Exists(logBase))
                        Directory.CreateDirectory(logBase);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("*** Could not create log folder: " + ex);
                }

                // Up to 100 attempts. Each failed open bumps the counter and tries the next name.
                // If the file already exists, its length seeds the size estimate.
                int maxRetries = _fileCounter + 100;
                for (int i = _fileCounter; i < maxRetries; ++i)
                {
                    try
                    {
                        var path = GetFullFileName(logBase, _fileCounter);
                        if (File.Exists(path))
                        {
                            FileInfo info = new FileInfo(path);
                            _estimatedFileSize = info.Length;
                            Console.WriteLine("*** Existing:" + path);
                        }
                        else
                        {
                            _estimatedFileSize = 0;
                            Console.WriteLine("*** NEW:" + path);
                        }
                        // Append keeps existing content, and FileShare.Read lets other readers
                        // view the file while it is open here.
                        var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                        _file = new StreamWriter(fileStream);
                        _isInitialized = true;

                        break;
                    }
                    catch (Exception ex)
                    {
                        _fileCounter++;

                        Console.WriteLine(ex);
                    }
                }

                // If every attempt failed, _file stays null and Write reports lines to the
                // console.
                if (_isInitialized)
                {
                    string text = "Completed OpenFile. forceNew: " + forceNew + ", reason: " + reason;
                    _file.WriteLine(GetLogLine("Loggr", text));
                    _file.Flush();
                }
            }
        }

        public void Debug(string message, params object[] args)
        {
            if (_logLevel <= LevelEnum.Debug)
                Write("Debug", message, args);
        }

        public void Warn(string message, params object[] args)
        {
            if (_logLevel <= LevelEnum.Warn)
                Write("Warn ", message, args);
        }

        public void Info(string message, params object[] args)
        {
            if (_logLevel <= LevelEnum.Info)
                Write("Info ", message, args);
        }

        public void Error(string message, params object[] args)
        {
            if (_logLevel <= LevelEnum.Error)
                Write("Error", message, args);
        }

        public void Fatal(string message, params object[] args)
        {
            if (_logLevel <= LevelEnum.Fatal)
                Write("Fatal", message, args);
        }

        /// <summary>
        /// The message and the exception text are passed as format arguments, so braces inside them
        /// are not read as placeholders.
        /// </summary>
        public void DebugException(string message, Exception exception)
        {
            if (_logLevel <= LevelEnum.Debug)
                Write("Debug", "{0} : {1}", message, exception.ToString());
        }

        public void WarnException(string message, Exception exception)
        {
            if (_logLevel <= LevelEnum.Warn)
                Write("Warn ", "{0} : {1}", message, exception.ToString());
        }

        public void ErrorException(string message, Exception exception)
        {
            if (_logLevel <= LevelEnum.Error)
                Write("Error", "{0} : {1}", message, exception.ToString());
        }

        private void Write(string level, string message, params object[] args)
        {
            if (_logLevel == LevelEnum.NoLogging)
                return;

            try
            {
                lock (_lockFile)
                {
                    string str;
                    // params gives an empty array when no arguments are passed, so plain messages
                    // still go through Format. A message with stray braces then becomes the
                    // exception type name and the quoted message instead of being dropped.
                    if (args != null)
                    {
                        try
                        {
                            str = string.Format(message, args);
                        }
                        catch (Exception ex)
                        {
                            str = ex.GetType().Name + ": \"" + message + "\"";
                        }
                    }
                    else
                    {
                        str = message;
                    }

                    if (_file == null)
                    {
                        Console.WriteLine("Logger is closed! " + str);
                        return;
                    }

                    string txt = GetLogLine(level, str);

                    if (!_isInitialized)
                    {
                        Console.WriteLine("Logger not initialized! " + txt);
                        return;
                    }

                    // Day rollover: the counter is reset to 0 and forceNew raises it, so the first
                    // file of a new day while running is _1.
                    if (DateTime.Now.Date != _lastWrite.Date)
                    {
                        CloseFile("Date changed since last Write");
                        _fileCounter = 0;
                        OpenFile(true, "Date changed since last Write");
                    }
                    _lastWrite = DateTime.Now;

                    // The estimate counts each line's characters without its line break, so the
                    // byte size on disk can differ from it.
                    if (_estimatedFileSize > 500000)
                    {
                        CloseFile("Estimated file size is greater than limit");
                        _estimatedFileSize = 0;
                        OpenFile(true, "Estimated file size is greater than limit");
                    }


                    bool success = true;
                    int retries = 0;
                    string latestEx = "";
                    // The body runs once, because retries is at least 1 at its end and success
                    // ends false either way. A line whose write fails is not written again.
                    // Instead the file is closed and the next counter is opened for later calls.
                    while (success)
                    {
                        retries++;
                        try
                        {
                            _file.WriteLine(txt);
                            _file.Flush();
                            success = false;

                            if (latestEx != "")
                            {
                                string text2 = "Exception in ZenvibexLogger: " + latestEx;
                                _file.WriteLine(GetLogLine("Loggr", text2));
                                _file.Flush();
                            }

                            _estimatedFileSize += txt.Length;
                        }
                        catch (Exception ex)
                        {
                            latestEx = ex.ToString();
                            CloseFile("Exception while writing to file");
                            _fileCounter++;
                            OpenFile(true, "Exception while writing to file");
                        }

                        if (retries > 0)
                            success = false;
                    }
                }
            }
            catch
            {
                // do not fail in logger
            }
        }


        /// <summary>
        /// Shapes each line as the date and time, the bracketed level, the managed thread id after
        /// #, and the text. The level tags are five characters wide, so the columns line up.
        /// </summary>
        private static string GetLogLine(string level, string text)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": [" + level + "] - #" + Thread.CurrentThread.ManagedThreadId + " - " + text;
        }

        /// <summary>
        /// _isInitialized and _file are cleared only after the closing line is written. If that
        /// write throws, the writer is kept, and OpenFile closes it again.
        /// </summary>
        private void CloseFile(string reason)
        {
            lock (_lockFile)
            {
                try
                {
                    if (_file != null)
                    {
                        string text = "Closing log file. Reason: " + reason;
                        _file.WriteLine(GetLogLine("Loggr", text));
                        _file.Flush();
                        _isInitialized = false;
                        _file.Close();
                        _file = null;
                    }
                }
                catch
                {
                    // do not fail in logger
                }
            }
        }


        /// <summary>
        /// The logs folder is created under this directory, so writing there must be allowed.
        /// </summary>
        private static string GetApplicationPath()
        {
            // CodeBase is a file URI; its local path is the folder of the program's files.
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }
    }
}
