/*
 * Runs a TCP listener on a background thread that accepts print-channel connections one at a time.
 * Each received document becomes a receipt slip, a cashier notification or a stored rollback
 * reference. The constructor starts the listener and the thread. StartListen polls for pending
 * connections until the token is cancelled and hands each one to ProcessClient, which calls
 * PrintClient.ReadClient, which in turn calls Print. Dispose cancels the token, stops the listener
 * and waits up to five seconds for the thread to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using ValtaRo.Configuration;
using ValtaRo.Services;

namespace ValtaRo.Helpers
{
    internal class PrintServer : IDisposable
    {
        #region Field

        private readonly TcpListener _listener;
        private readonly IReceiptPrinter _printer;
        private readonly Thread _threadServer;
        private readonly byte _typeOperation;
        private readonly IPluginLogger _logger;
        private bool _disposed;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// This counter is changed through Interlocked in ProcessClient and through the
        /// CountCurrentClients setter by PrintClient.
        /// </summary>
        private int _countCurrentClients;
        private DateTime _dateLastClient;

        #endregion

        #region Properties

        internal IBrisaroPluginSettings Settings
        {
            get;
        }

        internal IPluginLogger GetLogger() => _logger;

        public int CountCurrentClients
        {
            get => _countCurrentClients;
            set => _countCurrentClients = value;
        }

        public DateTime DateLastClient
        {
            get => _dateLastClient;
            set => _dateLastClient = value;
        }
        
        /// <summary>
        /// Set only by Print when a RollbackReference document arrives. It keeps the last non-blank
        /// value, trimmed.
        /// </summary>
        public string RollbackReference { get; private set; }

        #endregion

        public PrintServer(int port, byte typeOperation, IReceiptPrinter printer, IBrisaroPluginSettings settings, IPluginLogger logger)
        {
            try
            {
                Settings = settings;
                _logger = logger;
                _printer = printer;
                CountCurrentClients = 0;
                _typeOperation = typeOperation;
                _cancellationTokenSource = new CancellationTokenSource();
                // A successful loopback connection means the port is already taken. The exception
                // goes to the catch below, which disposes the instance and rethrows.
                if (IsPortInUse(port))
                    throw new Exception($"Port {port} is busy, trying alternative...");
                // The listener accepts connections on all interfaces, not only loopback.
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _threadServer = new Thread(() => StartListen(_cancellationTokenSource.Token))
                {
                    IsBackground = true,
                    Name = $"PrintServer_{port}"
                };
                _threadServer.Start();
                _logger.Info($"PrintServer started on port {port}");
            }
            catch (Exception e)
            {
                // On failure the partly built instance is disposed before the exception
                // propagates, so a listener that was already started gets stopped.
                logger.Error("Error initializing PrintServer", e);
                Dispose();
                throw;
            }
        }

        private bool IsPortInUse(int port)
        {
            try
            {
                using (var testClient = new TcpClient())
                {
                    // Any connection failure, whatever its cause, is treated as a free port.
                    testClient.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PrintServer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Cleanup runs only once, and later calls do nothing. When called from the finalizer, with
        /// disposing false, only the flag is set, because managed objects may already have been
        /// finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Cancelling first lets the listen loop end. Stopping the listener afterwards
                    // makes a Pending or accept call on the server thread throw, and StartListen
                    // ignores that because cancellation was already requested.
                    _cancellationTokenSource?.Cancel();
                    try
                    {
                        _listener?.Stop();
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Error stopping listener, " + e.Message);
                    }
                    // The thread may need up to its 100 ms sleep, plus the time to finish any
                    // client it is reading, before it sees cancellation; after 5 seconds only a
                    // warning is logged.
                    if (_threadServer != null && _threadServer.IsAlive && !_threadServer.Join(TimeSpan.FromSeconds(5)))
                    {
                        _logger.Warn("PrintServer thread did not stop gracefully");
                    }
                    _cancellationTokenSource?.Dispose();
                }
                _disposed = true;
            }
        }

        #endregion

        public void Print(PrintDocument document)
        {
            try
            {
                // Rollback references are handled before the printer check, so they are recorded
                // even when no printer was supplied.
                if (document.Type == PrintDocument.RollbackReference)
                {
                    if (!string.IsNullOrWhiteSpace(document.Buffer))
                    {
                        RollbackReference = document.Buffer.Trim();
                    }

                    return;
                }

                if (_printer != null)
                {
                    switch (document.Type)
                    {
                        // Readiness checks and service documents are acknowledged by PrintClient
                        // but produce no output here.
                        case PrintDocument.CheckAvailability://проверка готовности
                        case PrintDocument.Service://служебный
                            break;
                        case PrintDocument.CheckBankCopy://карт-чек (копия) для банка
                        case PrintDocument.CheckClientCopy://карт-чек (копия) для клиента
                        case PrintDocument.PeriodReport://сменный отчет (отчет по архиву)
                        case PrintDocument.CheckList://реестр карт-чеков текущей смены/архива
                            // Each line of text becomes a left element under doc, so "A\r\nB"
                            // gives <doc><left>A</left><left>B</left></doc>, which is wrapped in a
                            // ReceiptSlip for the printer.
                            var doc = new XElement("doc");
                            var sr = new StringReader(document.Buffer);
                            var line = sr.ReadLine();
                            var printedLines = new List<string>();
                            while (line != null)
                            {
                                // Characters that XML cannot hold are removed first, because
                                // otherwise writing the XML would fail.
                                line = RemoveTroublesomeCharacters(line);
                                doc.Add(new XElement("left", line));
                                printedLines.Add(line);
                                line = sr.ReadLine();
                            }
                            if (Settings.WriteCheckLog)
                            {
                                _logger.Info($"{document.TypeToString()}\n{new string('-', 50)}\n{string.Join("\n", printedLines)}\n{new string('-', 50)}");
                            }
                            var slip = new ReceiptSlip
                            {
                                Doc = doc
                            };
                            _printer?.Print(slip);
                            break;
                        case PrintDocument.Notification://оповещение кассира
                            // Notifications are shown in the front UI for four seconds under the
                            // caption "Brisaro" instead of being printed.
                            PluginContext.Operations.AddNotificationMessage(document.Buffer, "Brisaro", TimeSpan.FromSeconds(4));
                            break;
                    }
                }
                else
                {
                    // Without a printer, every type except a rollback reference is dropped with
                    // this error.
                    _logger.Error("CallPrint when _service or _print dispose");
                }
            }
            catch (Exception e)
            {
                // Print handles its own errors, so a failed print does not reach PrintClient's
                // catch.
                _logger.Error("Error with PrintDocument", e);
            }
        }

        private void StartListen(CancellationToken cancellationToken)
        {
            try
            {
                // Clients are served one after another on this thread, and while one is being
                // read, new connections wait in the listener's backlog.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Polling Pending with 100 ms sleeps keeps the loop from blocking in
                    // AcceptTcpClient, so an idle loop notices cancellation within about 100 ms.
                    if (_listener.Pending())
                    {
                        using (var client = _listener.AcceptTcpClient())
                        {
                            ProcessClient(client);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                //корректная работа по отмене
            }
            catch (Exception ex)
            {
                // Errors after cancellation belong to shutdown and are not logged. Any other error
                // ends the loop, and after that no more clients are accepted.
                if (!cancellationToken.IsCancellationRequested)
                {
                    _logger.Error("Error in PrintServer listener", ex);
                }
            }
        }

        /// <summary>
        /// Does the same as Dispose, with an extra log line.
        /// </summary>
        public void StopListen()
        {
            _logger.Info("PrintServer.StopListen");
            Dispose();
        }

        private void ProcessClient(TcpClient tcpClient)
        {
            Interlocked.Increment(ref _countCurrentClients);
            DateLastClient = DateTime.Now;
            _logger.Debug($"PrintServer.ProcessClient BEGIN, active clients = {_countCurrentClients}");
            try
            {
                PrintClient.ReadClient(tcpClient, this);
            }
            finally
            {
                Interlocked.Decrement(ref _countCurrentClients);
                DateLastClient = DateTime.Now;
                _logger.Debug($"PrintServer.ProcessClient END, active clients = {_countCurrentClients}");
            }
        }

        private static string RemoveTroublesomeCharacters(string inString)
        {
            if (inString == null) return null;
            var newString = new StringBuilder();
            foreach (char c in inString.Where(XmlConvert.IsXmlChar))
            {
                newString.Append(c);
            }
            return newString.ToString();
        }
    }
}
