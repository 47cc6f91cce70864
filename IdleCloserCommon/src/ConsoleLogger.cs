/*
 * Defines a logging interface, a console logger that treats the message as a format string filled
 * from its arguments, and a base class whose Log does nothing when it was built without a logger.
 */
using System;

namespace IdleCloser.Common
{
    public interface ILogger
    {
        void Log(string message, params object[] args);
    }

    public class ConsoleLogger : ILogger
    {
        public void Log(string message, params object[] args)
        {
            Console.WriteLine(message, args);
        }
    }

    public class HavingLog
    {
        private ILogger _logger;

        protected HavingLog(ILogger logger)
        {
            _logger = logger;
        }

        protected ILogger Logger
        {
            get
            {
                return _logger;
            }
        }

        protected void Log(string message, params object[] args)
        {
            if (_logger != null)
            {
                _logger.Log(message, args);
            }
        }
    }
}
