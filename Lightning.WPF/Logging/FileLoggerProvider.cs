/*
 * Supplies the logging framework with loggers: each CreateLogger call returns a new FileLogger,
 * ignoring the category name.
 */
using Microsoft.Extensions.Logging;

namespace Lightning.WPF.Logging
{
    public class FileLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
