/*
 * Wraps a log4net ILog with level-based Log overloads. Callers can pass a "[src] msg" pair, a
 * composite format string with arguments, an MWException, or an Exception whose inner chain is
 * flattened into indented text. Constructors pick the log4net logger name and put ThreadType and
 * ThreadID into the calling thread's log4net context. The static Disable and Enable methods switch
 * the threshold of the whole default repository.
 */
using System;
using System.Text;
using log4net;
using log4net.Util;
using log4net.Core;
using MWSassF;
using MWExceptionHandling;
namespace Logger
{
    public sealed class Logger
    {
        public readonly ILog logger;
        
        /// <summary>
        /// Used only by the MWException overload to render the exception's extra data.
        /// </summary>
        private HandlerMWException mwExceptionHandler;

        public Logger()
        {
           mwExceptionHandler = new HandlerMWException();
            // All instances built with this constructor or the threadType one share the logger
            // named "common", so its appenders and level come from that logger's configuration.
            logger = LogManager.GetLogger("common");

            SetProperties("-");
        }

        public Logger(string threadType)
        {
            mwExceptionHandler = new HandlerMWException();
            logger = LogManager.GetLogger("common");

            SetProperties(threadType);
        }

        public Logger(string threadType, string userName)
        {
            mwExceptionHandler = new HandlerMWException();
            // Here the log4net logger is named after userName, so output can be routed or filtered
            // per name.
            logger = LogManager.GetLogger(userName);

            SetProperties(threadType);
        }

        /// <summary>
        /// With exactly one non-Exception argument after the string, C# overload resolution prefers
        /// this overload over the params one. Such calls are therefore written as "[src] msg"
        /// without formatting.
        /// </summary>
        public void Log(LoggingLevel level, string src, object msg)
        {
            if (logger != null)
                log(level, src, msg);
        }

        private void log(LoggingLevel level, string format, params object[] args)
        {
            if (logger != null)
            {
                // LoggingLevel.Off, and any value not listed, writes nothing.
                switch (level)
                {
                    case LoggingLevel.Info:
                        logger.InfoFormat(format, args);
                        break;
                    case LoggingLevel.Error:
                        logger.ErrorFormat(format, args);
                        break;
                    case LoggingLevel.Fatal:
                        logger.FatalFormat(format, args);
                        break;
                    case LoggingLevel.Warn:
                        logger.WarnFormat(format, args);
                        break;
                    case LoggingLevel.Debug:
                        logger.DebugFormat(format, args);
                        break;
                    case LoggingLevel.Off:
                        //disables
                        break;

                }
            }
        }

        private void log(LoggingLevel level, string src, object msg)
        {
            if (logger != null)
            {
                switch (level)
                {
                    case LoggingLevel.Info:
                        // Each level writes "[src] msg"; for example src "Init" and msg 5 give
                        // "[Init] 5".
                        logger.Info(String.Format("[{0}] {1}", src, msg));
                        break;
                    case LoggingLevel.Error:
                        logger.Error(String.Format("[{0}] {1}", src, msg));
                        break;
                    case LoggingLevel.Fatal:
                        logger.Fatal(String.Format("[{0}] {1}", src, msg));
                        break;
                    case LoggingLevel.Warn:
                        logger.Warn(String.Format("[{0}] {1}", src, msg));
                        break;
                    case LoggingLevel.Debug:
                        logger.Debug(String.Format("[{0}] {1}", src, msg));
                        break;
                    case LoggingLevel.Off:
                        //disables
                        break;
                }
            }

        }

        /// <summary>
        /// First writes the exception itself through the "[src] msg" overload (String.Format calls
        /// its ToString). It then writes the text from HandleMWException as a second entry at the
        /// same level.
        /// </summary>
        private void log(LoggingLevel level, MWException ex, string src)
        {
            if (logger != null)
            {
                // Binds to the private (src, msg) overload because an MWException converts to
                // object, not to the params array form.
                log(level, src, ex);

                string result = this.mwExceptionHandler.HandleMWException(ex, src);

                log(level, "Source: {0} Data: {1}", src, result);
            }
        }

        public void Log(LoggingLevel level, string format, params object[] args)
        {
            if (logger != null)
                log(level, format, args);
        }

        public void Log(LoggingLevel level, MWException ex, string src)
        {
            log(level, ex, src);
        }

        /// <summary>
        /// A null exception logs nothing. Otherwise the whole inner-exception chain is written as
        /// one entry.
        /// </summary>
        public void Log(LoggingLevel level, string src, Exception e)
        {
            if (e != null)
            {
                int exLevel = 0;
                StringBuilder sb = new StringBuilder();

                //recursive call to get the details of the exception
                FormatException(e, ref exLevel, sb);

                //log the details
                log(level, src, sb.ToString());
            }
        }

        /// <summary>
        /// Appends one block per exception and then recurses into InnerException. exLevel counts
        /// depth and sets the indent: an exception with one inner exception gives level 1 with no
        /// tabs and level 2 indented by one tab.
        /// </summary>
        private void FormatException(Exception e, ref int exLevel, StringBuilder sb)
        {
            exLevel += 1;
            string tabs = new string('\t', exLevel - 1);
            sb.AppendFormat(tabs + "*** Exception level {0} **************************************************" + Environment.NewLine, exLevel);
            sb.AppendFormat(tabs + "Exception type: {0}" + Environment.NewLine, e.GetType().Name);
            sb.AppendFormat(tabs + "HelpLine: {0}" + Environment.NewLine, e.HelpLink);
            sb.AppendFormat(tabs + "Message: {0}" + Environment.NewLine, e.Message);
            sb.AppendFormat(tabs + "Source: {0}" + Environment.NewLine, e.Source);
            sb.AppendFormat(tabs + "StackTrace: {0}" + Environment.NewLine, e.StackTrace);
            sb.AppendFormat(tabs + "TargetSite: {0}" + Environment.NewLine, e.TargetSite);
            sb.Append(tabs + "Data:" + Environment.NewLine);
            foreach (System.Collections.DictionaryEntry de in e.Data)
            {
                sb.AppendFormat(tabs + "\t{0} : {1}" + Environment.NewLine, de.Key, de.Value);
            }

            if (e.InnerException != null)
            {
                FormatException(e.InnerException, ref exLevel, sb);
            }
        }

        private void SetProperties(string threadType)
        {
            // log4net ThreadContext properties are per thread, so these values apply only to the
            // thread that constructed the Logger.
            ThreadContext.Properties["ThreadType"] = threadType;
            ThreadContext.Properties["ThreadID"] = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Sets the default repository's threshold to OFF, silencing every logger in it, not just
        /// this instance.
        /// </summary>
        public static void Disable()
        {
            log4net.LogManager.GetRepository().Threshold = log4net.LogManager.GetRepository().LevelMap["OFF"];
        }

        public static void Enable()
        {
            // ALL lets every level through at the repository level; individual logger levels and
            // appender filters still apply.
            log4net.LogManager.GetRepository().Threshold = log4net.LogManager.GetRepository().LevelMap["ALL"];
        }
    }
}
