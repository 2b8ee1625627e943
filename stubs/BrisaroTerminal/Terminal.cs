// Stand-in for the Brisaro card terminal (a device). It answers the plug-in's UDP requests:
// a new operation is answered "in progress" at once and run in the background, its documents are sent to the
// POS print port over TCP, then polls get the final answer. Operations are kept in memory by UN and type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrisaroTerminal
{
    public sealed class Terminal : IDisposable
    {
        private const byte Pay = 0x00;
        private const byte Refund = 0x01;
        private const byte Cancel = 0x04;
        private const byte Reconciliation = 0xF0;

        private const byte NotSuccess = 0;
        private const byte Success = 1;
        private const byte InProgress = 2;

        private const byte BankCopy = 0x32;
        private const byte ClientCopy = 0x33;
        private const byte PeriodReport = 0x34;
        private const byte CheckList = 0x35;
        private const byte Notification = 0x36;
        private const byte RollbackReference = 0x38;

        private readonly Dictionary<string, TerminalOperation> _operations = new Dictionary<string, TerminalOperation>();
        private readonly Random _random = new Random();
        private readonly Encoding _win1251;
        private readonly UdpClient _udpClient;
        private readonly string _printHost;
        private readonly int _printPort;
        private readonly TextWriter _output;
        private readonly Thread _listenThread;
        private volatile bool _stopped;

        public Terminal(int udpPort, string printHost, int printPort, TextWriter output)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _win1251 = Encoding.GetEncoding("windows-1251");
            _printHost = printHost;
            _printPort = printPort;
            _output = TextWriter.Synchronized(output);
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            _udpClient.Client.ReceiveTimeout = 200;
            _listenThread = new Thread(Listen) { IsBackground = true, Name = "BrisaroTerminal" };
            _listenThread.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listenThread.Join();
            _udpClient.Close();
        }

        private void Listen()
        {
            while (!_stopped)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var request = _udpClient.Receive(ref remote);
                    var answer = Answer(request);
                    if (answer != null)
                    {
                        _udpClient.Send(answer, answer.Length, remote);
                    }
                }
                catch (SocketException)
                {
                    // время ожидания истекло: проверяем остановку
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            if (request.Length < 19)
            {
                _output.WriteLine($"request of {request.Length} bytes ignored: too short");
                return null;
            }

            var un = Convert.ToHexString(request, 4, 8).ToLowerInvariant();
            var type = request[12];
            TerminalOperation operation;
            bool isNew;
            lock (_operations)
            {
                isNew = !_operations.TryGetValue(un + ":" + type, out operation);
                if (isNew)
                {
                    operation = new TerminalOperation
                    {
                        Un = un,
                        Type = type,
                        Sum = BitConverter.ToInt32(request, 13),
                        Currency = BitConverter.ToInt16(request, 17),
                        UserData = Encoding.ASCII.GetString(request, 19, request.Length - 19),
                        Time = DateTime.Now
                    };
                    _operations.Add(un + ":" + type, operation);
                }
            }
            if (isNew)
            {
                Task.Run(() => Run(operation));
            }

            var answer = new List<byte>(request.Take(4));
            lock (_operations)
            {
                var code = operation.Done ? operation.Code : InProgress;
                _output.WriteLine($"request {TypeName(type)} UN={un} sum={operation.Sum} userData='{operation.UserData}': {(code == Success ? "success" : code == NotSuccess ? "not success" : "in progress")}");
                answer.Add(code);
                answer.AddRange(request.Skip(4).Take(8));
                answer.AddRange(Encoding.ASCII.GetBytes(operation.AuthCode.PadRight(12)));
                answer.Add((byte)(operation.Canceled ? 1 : 0));
                answer.Add(type);
                answer.AddRange(BitConverter.GetBytes(operation.Sum));
                answer.AddRange(BitConverter.GetBytes(operation.Currency));
                answer.AddRange(Encoding.ASCII.GetBytes(operation.Pan.PadRight(19)));
            }
            return answer.ToArray();
        }

        private void Run(TerminalOperation operation)
        {
            try
            {
                switch (operation.Type)
                {
                    case Pay:
                        RunPay(operation);
                        break;
                    case Cancel:
                        RunCancel(operation);
                        break;
                    case Refund:
                        RunRefund(operation);
                        break;
                    case Reconciliation:
                        Reconcile();
                        Finish(operation, Success);
                        break;
                    default:
                        Finish(operation, NotSuccess);
                        break;
                }
            }
            catch (Exception e)
            {
                _output.WriteLine($"operation {TypeName(operation.Type)} UN={operation.Un} failed: {e.Message}");
                Finish(operation, NotSuccess);
            }
        }

        private void RunPay(TerminalOperation operation)
        {
            if (operation.Sum <= 0)
            {
                Finish(operation, NotSuccess);
                return;
            }

            SendDocument(Notification, "Приложите или вставьте карту");
            operation.Pan = "4" + Digits(5) + "******" + Digits(4);
            operation.AuthCode = Digits(6);
            operation.Reference = Digits(12);
            SendDocument(RollbackReference, operation.Reference);
            SendSlips(operation);
            Finish(operation, Success);
        }

        private void RunCancel(TerminalOperation operation)
        {
            TerminalOperation payment;
            lock (_operations)
            {
                _operations.TryGetValue(operation.Un + ":" + Pay, out payment);
            }

            var why = payment == null || payment.Code != Success ? "Отмена невозможна: оплата не найдена"
                : payment.Reconciled ? "Отмена невозможна: оплата вошла в сверку итогов, выполните возврат"
                : payment.Canceled ? "Отмена невозможна: оплата уже отменена"
                : payment.Refunded > 0 ? "Отмена невозможна: по оплате был возврат"
                : null;
            if (why != null)
            {
                SendDocument(Notification, why);
                Finish(operation, NotSuccess);
                return;
            }

            payment.Canceled = true;
            operation.Canceled = true;
            CopyCard(payment, operation);
            SendSlips(operation);
            Finish(operation, Success);
        }

        private void RunRefund(TerminalOperation operation)
        {
            if (string.IsNullOrWhiteSpace(operation.UserData))
            {
                operation.Pan = "4" + Digits(5) + "******" + Digits(4);
                operation.AuthCode = Digits(6);
                SendSlips(operation);
                Finish(operation, Success);
                return;
            }

            var userData = operation.UserData.Trim();
            TerminalOperation payment;
            lock (_operations)
            {
                payment = _operations.Values.FirstOrDefault(p => p.Type == Pay && p.Code == Success &&
                    (p.Reference == userData || $"{p.Un} 00 1 {p.AuthCode} {p.Pan}" == userData));
            }
            if (payment == null || payment.Canceled || operation.Sum <= 0 || operation.Sum > payment.Sum - payment.Refunded)
            {
                Finish(operation, NotSuccess);
                return;
            }

            payment.Refunded += operation.Sum;
            CopyCard(payment, operation);
            SendSlips(operation);
            Finish(operation, Success);
        }

        /// <summary>
        /// Сверка итогов: сменный отчет и реестр карт-чеков по операциям после прошлой сверки, затем все операции сверены.
        /// </summary>
        public void Reconcile()
        {
            List<TerminalOperation> operations;
            lock (_operations)
            {
                operations = _operations.Values
                    .Where(o => o.Done && o.Code == Success && !o.Reconciled && o.Type != Reconciliation)
                    .OrderBy(o => o.Time)
                    .ToList();
            }

            var report = new StringBuilder(Header("СВЕРКА ИТОГОВ"));
            foreach (var type in new[] { Pay, Cancel, Refund })
            {
                var ofType = operations.Where(o => o.Type == type).ToList();
                report.Append($"{TypeName(type)}: {ofType.Count}, сумма {Money(ofType.Sum(o => o.Sum))}\n");
            }
            SendDocument(PeriodReport, report.ToString());

            var checkList = new StringBuilder(Header("РЕЕСТР КАРТ-ЧЕКОВ"));
            foreach (var o in operations)
            {
                checkList.Append($"{o.Time:HH:mm:ss} {TypeName(o.Type)} {Money(o.Sum)} {o.Pan} {o.Reference}\n");
            }
            SendDocument(CheckList, checkList.ToString());

            lock (_operations)
            {
                foreach (var o in _operations.Values)
                {
                    o.Reconciled = true;
                }
            }
        }

        private void Finish(TerminalOperation operation, byte code)
        {
            lock (_operations)
            {
                operation.Code = code;
                operation.Done = true;
            }
            _output.WriteLine($"operation {TypeName(operation.Type)} UN={operation.Un}: {(code == Success ? "success" : "not success")}");
        }

        private static void CopyCard(TerminalOperation from, TerminalOperation to)
        {
            to.Pan = from.Pan;
            to.AuthCode = from.AuthCode;
            to.Reference = from.Reference;
        }

        private void SendSlips(TerminalOperation operation)
        {
            var slip = Header(TypeName(operation.Type))
                + $"СУММА: {Money(operation.Sum)} ({operation.Currency})\n"
                + $"КАРТА: {operation.Pan}\n"
                + $"КОД АВТОРИЗАЦИИ: {operation.AuthCode}\n"
                + $"ССЫЛКА: {operation.Reference}\n";
            SendDocument(ClientCopy, slip + "КОПИЯ КЛИЕНТА\n");
            SendDocument(BankCopy, slip + "КОПИЯ БАНКА\n");
        }

        /// <summary>
        /// Один документ на одно TCP-соединение: [тип][текст windows-1251][0x04], затем ждем, пока POS закроет соединение.
        /// </summary>
        private void SendDocument(byte type, string text)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(_printHost, _printPort);
                    client.ReceiveTimeout = 10000;
                    var stream = client.GetStream();
                    var document = new[] { type }.Concat(_win1251.GetBytes(text)).Concat(new byte[] { 0x04 }).ToArray();
                    stream.Write(document, 0, document.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    var buffer = new byte[64];
                    while (stream.Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                }
                _output.WriteLine($"document 0x{type:X2} sent to {_printHost}:{_printPort}");
            }
            catch (Exception e)
            {
                _output.WriteLine($"document 0x{type:X2} not sent: {e.Message}");
            }
        }

        private static string Header(string operationName)
        {
            return $"BRISARO\nТЕРМИНАЛ: 00000001\nДАТА: {DateTime.Now:dd.MM.yyyy HH:mm:ss}\nОПЕРАЦИЯ: {operationName}\n";
        }

        private static string Money(int sum)
        {
            return (sum / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string TypeName(byte type)
        {
            switch (type)
            {
                case Pay:
                    return "ОПЛАТА";
                case Refund:
                    return "ВОЗВРАТ";
                case Cancel:
                    return "ОТМЕНА";
                case Reconciliation:
                    return "СВЕРКА ИТОГОВ";
                default:
                    return $"0x{type:X2}";
            }
        }

        private string Digits(int count)
        {
            lock (_random)
            {
                return string.Concat(Enumerable.Range(0, count).Select(i => _random.Next(10).ToString(CultureInfo.InvariantCulture)));
            }
        }
    }
}
