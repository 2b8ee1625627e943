/*
 * Filters messages by a level fixed at construction and writes the ones that pass to the front's
 * plugin log, each prefixed with a local-time timestamp. A message is written when the configured
 * level is at or below the message's level in EnumLogLevel order. Trace, Debug and Info all go to
 * the log's Info channel, with Trace and Debug tagged. Fatal goes to the Error channel with a
 * [FATAL] tag. Only Error and Fatal forward the exception argument; the other methods ignore it.
 */
using System;

using Resto.Front.Api;

using ValtaRo.Models;

namespace ValtaRo.Services
{
    /// <summary>
    /// Logger for Brisaro plugin that writes to Resto.Front.Api.PluginContext.Log
    /// </summary>
    internal sealed class BrisaroPluginLogger : IPluginLogger
    {
        private readonly EnumLogLevel _level;

        public BrisaroPluginLogger(EnumLogLevel level = EnumLogLevel.Info)
        {
            _level = level;
        }

        public EnumLogLevel Level => _level;

        /// <summary>
        /// The prefix shows year-month-day and the time down to milliseconds, in local time rather
        /// than UTC.
        /// </summary>
        private static string Format(string message)
        {
            return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        }

        public void Trace(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Trace)
                PluginContext.Log.Info(Format($"[TRACE] {message}"));
        }

        public void Debug(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Debug)
                PluginContext.Log.Info(Format($"[DEBUG] {message}"));
        }

        public void Info(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Info)
                PluginContext.Log.Info(Format(message));
        }

        public void Warn(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Warn)
                PluginContext.Log.Warn(Format(message));
        }

        public void Error(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Error)
            {
                if (exception != null)
                    PluginContext.Log.Error(Format(message), exception);
                else
                    PluginContext.Log.Error(Format(message));
            }
        }

        public void Fatal(string message, Exception exception = null)
        {
            if (_level <= EnumLogLevel.Fatal)
            {
                if (exception != null)
                    PluginContext.Log.Error(Format($"[FATAL] {message}"), exception);
                else
                    PluginContext.Log.Error(Format($"[FATAL] {message}"));
            }
        }

        /// <summary>
        /// Writes a one-line header for each exchange when the level is Debug or lower. The full
        /// message follows only at Trace, and only when it is neither null nor empty.
        /// </summary>
        public void LogExchange(string direction, string messageType, string channel, string sequenceNumber, string fullMessage)
        {
            if (_level <= EnumLogLevel.Debug)
            {
                PluginContext.Log.Info(Format($"[EXCHANGE] {direction} | {channel} | {messageType} | Seq: {sequenceNumber}"));

                if (_level <= EnumLogLevel.Trace && !string.IsNullOrEmpty(fullMessage))
                    PluginContext.Log.Info(Format($"[EXCHANGE_DATA] {fullMessage}"));
            }
        }
    }
}
