using System;

using ValtaRo.Helpers;

namespace ValtaRo.Services
{
    /// <summary>
    /// Sends an operation to the Brisaro terminal and waits for its final answer.
    /// </summary>
    internal interface IBrisaroTerminalClient
    {
        CommitResult CommitOperation(byte typeOperation, Guid transactionId, decimal sum, string userData);
    }
}
