using System;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using Logger;
using MWExceptionHandling;
using Xunit;

namespace EPGFBA.Tests
{
    public class LoggerTests
    {
        private readonly MemoryAppender memory = new MemoryAppender();
        private readonly Logger.Logger logger = new Logger.Logger();

        public LoggerTests()
        {
            BasicConfigurator.Configure(memory);
        }

        private string[] Lines()
        {
            return memory.PopAllEvents().Select(e => e.Level.Name + " " + e.RenderedMessage).ToArray();
        }

        [Fact]
        public void Logs_at_each_level_and_not_at_Off()
        {
            foreach (LoggingLevel level in Enum.GetValues(typeof(LoggingLevel)))
            {
                logger.Log(level, "src", "message");
                logger.Log(level, "{0}-{1}", "format", 1);
            }

            Assert.Equal(new[]
            {
                "INFO [src] message", "INFO format-1", "ERROR [src] message", "ERROR format-1", "FATAL [src] message", "FATAL format-1",
                "WARN [src] message", "WARN format-1", "DEBUG [src] message", "DEBUG format-1"
            }, Lines());
        }

        [Fact]
        public void Logs_an_exception_with_its_inner_exceptions()
        {
            logger.Log(LoggingLevel.Error, "src", new Exception("outer", new InvalidOperationException("inner")));

            string line = Lines().Single();
            Assert.StartsWith("ERROR [src] ", line);
            Assert.Contains("Exception level 1", line);
            Assert.Contains("Message: outer", line);
            Assert.Contains("Exception level 2", line);
            Assert.Contains("Exception type: InvalidOperationException", line);
            Assert.Contains("Message: inner", line);
        }

        [Fact]
        public void Logs_an_MWException_with_its_details()
        {
            MWErrorDetails details = new MWErrorDetails();
            details.AddAditionalError("Cause", "reached");
            details.AddTraceInfo("Trace", "found");

            logger.Log(LoggingLevel.Warn, new MWException("failed", details), "src");

            Assert.Contains("WARN Source: src Data: failed\r\nCause: reached\r\nTrace: found\r\n", Lines());
        }

        [Fact]
        public void Disable_stops_the_log_and_Enable_starts_it_again()
        {
            Logger.Logger.Disable();
            logger.Log(LoggingLevel.Error, "src", "disabled");
            Logger.Logger.Enable();
            logger.Log(LoggingLevel.Error, "src", "enabled");

            Assert.Equal(new[] { "ERROR [src] enabled" }, Lines());
        }
    }
}
