/*
 * Replaces the terminal client in ReturnRulesTests. Each CommitOperation call is appended to Calls
 * with its operation type, transaction id and user data, and the answer is always success. The sum
 * is not recorded.
 */
using System;
using System.Collections.Generic;
using ValtaRo.Helpers;
using ValtaRo.Services;

namespace ValtaRo.Tests
{
    /// <summary>
    /// A terminal client that records each operation and answers success.
    /// </summary>
    internal sealed class RecordingTerminalClient : IBrisaroTerminalClient
    {
        public List<(byte Type, Guid TransactionId, string UserData)> Calls { get; } = new List<(byte, Guid, string)>();

        public CommitResult CommitOperation(byte typeOperation, Guid transactionId, decimal sum, string userData)
        {
            Calls.Add((typeOperation, transactionId, userData));
            return new CommitResult { Status = TransctionStatusEn.Success };
        }
    }
}
