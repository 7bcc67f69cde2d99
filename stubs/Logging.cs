/*
 * Stand-in for the host's logging API: every logger writes to standard error.
 */
using System;

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger()
        {
            return new StandardErrorLogger(string.Empty);
        }

        public static ILogger GetLogger(Type type)
        {
            return new StandardErrorLogger(type.Name);
        }
    }

    /// <summary>
    /// Writes every message straight to standard error, whatever its level; the platform's loggers
    /// pass messages to the configured logging framework, which can filter them by level.
    /// </summary>
    public class StandardErrorLogger : ILogger, Compatibility.ILog
    {
        private readonly string _name;

        public StandardErrorLogger(string name)
        {
            _name = name;
        }

        public void Debug(string format, params object[] args)
        {
            Console.Error.WriteLine($"DEBUG {_name} {string.Format(format, args)}");
        }

        public void Debug(object message)
        {
            Console.Error.WriteLine($"DEBUG {_name} {message}");
        }

        public void Error(string message)
        {
            Console.Error.WriteLine($"ERROR {_name} {message}");
        }
    }
}

namespace EPiServer.Logging.Compatibility
{
    public interface ILog
    {
        void Debug(object message);
    }

    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new StandardErrorLogger(type.Name);
        }
    }
}
