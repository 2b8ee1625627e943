/*
 * Declares four log levels, each taking a message and an optional exception that defaults to null,
 * so callers may pass text alone.
 */
using System;

namespace ValtaRo.Services
{
    /// <summary>
    /// Logger for Brisaro plugin
    /// </summary>
    public interface IPluginLogger
    {
        void Debug(string message, Exception exception = null);

        void Info(string message, Exception exception = null);

        void Warn(string message, Exception exception = null);

        void Error(string message, Exception exception = null);
    }
}
