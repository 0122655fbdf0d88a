/*
 * Drives a SIM800L-style GSM modem over a serial port with AT commands. It turns the incoming byte
 * stream into lines that either answer the current command or go to subscribers as events.
 * OpenAsync opens the port, attaches the DataReceived handler and pings the modem with AT. From
 * then on the handler splits input at CRLF into a shared queue, and the send methods write to the
 * port and poll that queue until they see a terminal result or time out. A single-slot semaphore
 * keeps one exchange on the wire at a time, so one caller never drains another's responses; the
 * Core variants expect the caller to already hold it. Close and Dispose tear the port down and
 * report the lost connection.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace CallAgent.Core.Sim800L;

public class Sim800LConnector : IDisposable
{
    private SerialPort? _serialPort;
    private readonly string _portName;
    private readonly int _baudRate;
    /// <summary>
    /// Allows one exchange on the wire at a time. It is not reentrant, so code that already holds
    /// it must call the Core methods, not the public ones, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _serialSemaphore = new(1, 1);
    /// <summary>
    /// The DataReceived thread fills this queue and whichever send method holds the semaphore
    /// drains it. It is emptied before each write so leftover lines from earlier exchanges are not
    /// taken as answers.
    /// </summary>
    private readonly ConcurrentQueue<string> _responseQueue = new();
    /// <summary>
    /// Only Dispose cancels this; the polling loops and semaphore waits watch it so pending calls
    /// end when the connector is disposed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the unterminated tail of received text between DataReceived events, and also serves as
    /// the lock object for that parsing.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private readonly ILogger _logger;
    /// <summary>
    /// The command now awaiting its response, or null between exchanges. The receive thread reads
    /// it through Volatile so that matching unsolicited lines such as +CSQ can reach the response
    /// queue.
    /// </summary>
    private string? _activeCommand;
    /// <summary>
    /// 64 * 1024 = 65536 characters; once unterminated text grows past this it is discarded rather
    /// than kept.
    /// </summary>
    private const int MaxReceiveBufferChars = 64 * 1024;
    private const int MaxCommandLength = 1024;
    /// <summary>
    /// Outcome of the data phase of an SMS send: OK seen, an ERROR seen, or neither before the
    /// deadline. A failed write is also reported as TimedOut.
    /// </summary>
    private enum SmsDataResult
    {
        Confirmed,
        Rejected,
        TimedOut
    }

    public string? LastErrorMessage { get; private set; }
    public event Action<string>? OnUnsolicitedResultReceived;
    public event Action<bool>? OnConnectionStatusChanged;

    public bool IsConnected => _serialPort?.IsOpen ?? false;
    public string PortName => _portName;
    public int BaudRate => _baudRate;



    public Sim800LConnector(string portName, int baudRate = 9600, ILogger? logger = null)
    {
        _portName = portName;
        _baudRate = baudRate;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public async Task<bool> OpenAsync()
    {
        try
        {
            LastErrorMessage = null;
            // Close also raises OnConnectionStatusChanged(false), so subscribers see a disconnect
            // at the start of every open attempt.
            Close(); // Ensure the port is truly closed

            // Verify if the port exists before trying to open it
            var availablePorts = SerialPort.GetPortNames();
            // A name missing from the port list returns false without touching the device and
            // without setting LastErrorMessage.
            if (!availablePorts.Contains(_portName))
            {
                _logger.LogWarning("Port {PortName} not found in system.", _portName);
                return false;
            }

            // Reads and writes give up after 5 seconds. WriteLine appends the CRLF set here, which
            // ends each AT command.
            _serialPort = new SerialPort(_portName, _baudRate)
            {
                ReadTimeout = 5000,
                WriteTimeout = 5000,
                NewLine = "\r\n",
                Encoding = Encoding.UTF8,
                DtrEnable = true,
                RtsEnable = true
            };

            // Attached before Open so data that arrives right after opening is not missed.
            _serialPort.DataReceived += SerialPort_DataReceived;

            _logger.LogInformation("Attempting to open {PortName} at {BaudRate}...", _portName, _baudRate);

            try
            {
                // Open runs on the thread pool so the caller's thread is not blocked while the
                // driver opens the device.
                await Task.Run(() => _serialPort.Open());
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                _logger.LogError(ex, "Exception while opening {PortName}", _portName);
                Close();
                return false;
            }

            if (!_serialPort.IsOpen)
            {
                _logger.LogError("Failed to open {PortName}.", _portName);
                Close();
                return false;
            }

            _logger.LogInformation("{PortName} opened successfully.", _portName);

            // Clean buffers
            _serialPort.DiscardInBuffer();
            // Both buffers are emptied so bytes left from before opening reach neither the parser
            // nor the modem.
            _serialPort.DiscardOutBuffer();
            // Status true is raised as soon as the port is open, before the AT test; if the test
            // then fails, Close raises false.
            PublishConnectionStatus(true);

            // Ping loop test
            _logger.LogInformation("Testing connection on {PortName}...", _portName);
            bool okReceived = false;
            // Up to three attempts, each a CRLF, a 200 ms pause and an AT with a 1200 ms limit, so
            // a silent modem is given up on after about 4.2 seconds.
            for (int i = 0; i < 3; i++)
            {
                _serialPort.Write("\r\n"); // Clean buffer
                await Task.Delay(200);
                
                var responses = await SendCommandAsync("AT", 1200);
                // A reply counts if any line is OK or contains AT, so an echoed command alone is
                // enough to accept the modem.
                if (responses.Any(r => r.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase) || r.Trim().Contains("AT", StringComparison.OrdinalIgnoreCase)))
                {
                    _logger.LogInformation("Connection verified on {PortName}.", _portName);
                    okReceived = true;
                    break;
                }
                _logger.LogWarning("Test {Iteration} on {PortName} failed.", i + 1, _portName);
            }

            if (!okReceived)
            {
                _logger.LogError("No valid response from module on {PortName}. Closing.", _portName);
                Close();
                return false;
            }

            return true;
        }
        catch (UnauthorizedAccessException uae)
        {
            // This case and the not-found case below report the disconnect without calling Close;
            // the generic case closes the port as well.
            _logger.LogError(uae, "Access denied to {PortName}", _portName);
            PublishConnectionStatus(false);
            return false;
        }
        catch (System.IO.FileNotFoundException fnfe)
        {
            _logger.LogError(fnfe, "Port {PortName} not found", _portName);
            PublishConnectionStatus(false);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening {PortName}", _portName);
            Close();
            PublishConnectionStatus(false);
            return false;
        }
    }

    /// <summary>
    /// Runs on the serial port's event thread. Appends the new text, cuts each complete
    /// CRLF-terminated line off the front for ProcessIncomingLine, and keeps the unterminated
    /// remainder for the next event.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
            return;
        try
        {
            string data = _serialPort.ReadExisting();
            
            lock (_buffer)
            {
                _buffer.Append(data);

                // Past the limit, everything buffered is thrown away, including the new chunk, and
                // no lines are taken from it.
                if (_buffer.Length > MaxReceiveBufferChars)
                {
                    _logger.LogWarning("Serial receive buffer exceeded {MaxChars} characters on {PortName}; dropping malformed partial data",
                        MaxReceiveBufferChars, _portName);
                    _buffer.Clear();
                    return;
                }

                string currentBuffer = _buffer.ToString();
                int index;
                // Example: the buffer "+CSQ: 20,0\r\nOK\r\n> " yields the lines "+CSQ: 20,0" and
                // "OK" and leaves "> " as the remainder. Empty lines from back-to-back CRLFs are
                // skipped.
                while ((index = currentBuffer.IndexOf("\r\n")) >= 0)
                {
                    string line = currentBuffer.Substring(0, index).Trim();
                    currentBuffer = currentBuffer.Substring(index + 2);

                    if (!string.IsNullOrEmpty(line))
                    {
                        ProcessIncomingLine(line);
                    }
                }
                
                _buffer.Clear();
                _buffer.Append(currentBuffer);
                
                // GSM module ">" prompt doesn't usually end in \r\n
                if (currentBuffer.Contains(">"))
                {
                    // A '>' in the unterminated remainder is queued as its own ">" line. Text
                    // before the first '>' is dropped, and text after it is kept only if it is not
                    // whitespace, so the usual "> " prompt leaves the buffer empty.
                    _responseQueue.Enqueue(">");
                    _logger.LogDebug("Detected '>' prompt in buffer.");
                    int idx = currentBuffer.IndexOf(">");
                    string remaining = currentBuffer.Substring(idx + 1);
                    _buffer.Clear();
                    if (!string.IsNullOrWhiteSpace(remaining))
                    {
                        _buffer.Append(remaining);
                    }
                }
            }
        }
        catch (System.IO.IOException ioEx)
        {
            // An IOException is taken as loss of the device and closes the port, which also
            // notifies status subscribers. Other errors are only logged, and reading continues on
            // the next event.
            _logger.LogWarning("Serial port {PortName} disconnected during read: {Message}", _portName, ioEx.Message);
            Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in DataReceived on {PortName}", _portName);
        }
    }

    /// <summary>
    /// Every line goes to OnUnsolicitedResultReceived subscribers, unsolicited lines before they
    /// are queued and other lines after. An unsolicited line enters the response queue only when it
    /// belongs to the active command, such as "+CSQ: 20,0" while "AT+CSQ" is pending, or "NO
    /// CARRIER" during an ATD dial.
    /// </summary>
    private void ProcessIncomingLine(string line)
    {
        var isUnsolicited = IsUnsolicitedResult(line);
        if (isUnsolicited)
        {
            PublishUnsolicitedResult(line);
        }

        var activeCommand = Volatile.Read(ref _activeCommand);
        if (!isUnsolicited || IsUrcResponseForCommand(line, activeCommand))
        {
            _responseQueue.Enqueue(line);
        }

        if (!isUnsolicited)
        {
            PublishUnsolicitedResult(line);
        }
    }

    /// <summary>
    /// Each subscriber is called separately in its own try, so one throwing handler neither stops
    /// the others nor escapes into the receive thread.
    /// </summary>
    private void PublishUnsolicitedResult(string line)
    {
        var handler = OnUnsolicitedResultReceived;
        if (handler is null)
        {
            return;
        }

        foreach (Action<string> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(line);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Serial data subscriber failed on {PortName}", _portName);
            }
        }
    }

    /// <summary>
    /// Gives connection status subscribers the same isolation. It runs on whichever thread opened
    /// or closed the port.
    /// </summary>
    private void PublishConnectionStatus(bool isConnected)
    {
        var handler = OnConnectionStatusChanged;
        if (handler is null)
        {
            return;
        }

        foreach (Action<bool> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(isConnected);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connection status subscriber failed on {PortName}", _portName);
            }
        }
    }

    /// <summary>
    /// Rejects empty or whitespace text, text over 1024 characters, text containing CR, LF or NUL,
    /// and anything not starting with AT in any case. Without the line-break check, one call could
    /// send several commands.
    /// </summary>
    private static void ValidateCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("AT command cannot be empty.", nameof(command));
        }

        if (command.Length > MaxCommandLength)
        {
            throw new ArgumentException($"AT command exceeds {MaxCommandLength} characters.", nameof(command));
        }

        if (command.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
        {
            throw new ArgumentException("AT command must contain exactly one command line.", nameof(command));
        }

        if (!command.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Command must start with AT.", nameof(command));
        }
    }

    /// <summary>
    /// Decides whether an unsolicited-looking line answers the given command. BUSY, NO CARRIER and
    /// NO ANSWER match only ATD… or ATA. Otherwise the line must start with '+', the command must
    /// start with AT+, and '+' followed by the name between "AT+" and the first '=', '?', space or
    /// tab must begin the line. For example, "AT+CREG?" gives "+CREG", which matches "+CREG: 0,1".
    /// </summary>
    internal static bool IsUrcResponseForCommand(string line, string? command)
    {
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var trimmedLine = line.Trim();
        var trimmedCommand = command.Trim();
        if (IsVoiceCallTerminalResult(trimmedLine))
        {
            return IsVoiceCallCommand(trimmedCommand);
        }

        if (!trimmedLine.StartsWith('+') || !trimmedCommand.StartsWith("AT+", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The search starts at index 3, just past "AT+", so "AT+" alone or "AT+=1" yields an empty
        // name and false.
        var commandNameEnd = trimmedCommand.IndexOfAny(new[] { '=', '?', ' ', '\t' }, 3);
        var commandName = commandNameEnd >= 0 ? trimmedCommand[3..commandNameEnd] : trimmedCommand[3..];
        if (string.IsNullOrWhiteSpace(commandName))
        {
            return false;
        }

        var prefix = "+" + commandName;
        return trimmedLine.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVoiceCallCommand(string command) =>
        command.StartsWith("ATD", StringComparison.OrdinalIgnoreCase)
        || command.Equals("ATA", StringComparison.OrdinalIgnoreCase);

    private static bool IsVoiceCallTerminalResult(string line) =>
        line.Equals("BUSY", StringComparison.OrdinalIgnoreCase)
        || line.Equals("NO CARRIER", StringComparison.OrdinalIgnoreCase)
        || line.Equals("NO ANSWER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lines that end response collection in SendCommandCoreAsync. "&gt;" is included so AT+CMGS
    /// returns as soon as the data prompt arrives. The exact-match comparisons are case-sensitive.
    /// </summary>
    private bool IsTerminalCode(string line)
    {
        return line == "OK" || line == "ERROR" || line.Contains("ERROR:") || line == "BUSY" || line == "NO CARRIER" || line == "NO ANSWER" || line.Trim() == ">";
    }

    /// <summary>
    /// Case-sensitive prefixes of lines the modem may send without being asked, such as
    /// new-message, ring, caller-ID, registration and signal reports.
    /// </summary>
    private bool IsUnsolicitedResult(string line)
    {
        return line.StartsWith("+CMTI:") || line.StartsWith("RING") || line.StartsWith("+CLIP:") || line.StartsWith("NO CARRIER") || line.StartsWith("BUSY") || line.StartsWith("NO ANSWER") || line.StartsWith("+COLP:") || line.StartsWith("MO RING") || line.StartsWith("MO CONNECTED") || line.StartsWith("+CREG:") || line.StartsWith("+CSQ:");
    }

    // --- ROBUST ASYNCHRONOUS METHODS ---

    public async Task<List<string>> SendCommandAsync(string command, int timeoutMs = 5000)
    {
        // Each public sender checks the port and then takes the semaphore, and that wait throws
        // OperationCanceledException once Dispose has run.
        if (!IsConnected || _serialPort == null)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        ValidateCommand(command);
        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        
        // Mutual exclusion to avoid response mixing between concurrent messages
        await _serialSemaphore.WaitAsync(_cts.Token);

        try
        {
            return await SendCommandCoreAsync(command, timeoutMs).ConfigureAwait(false);
        }
        finally
        {
            _serialSemaphore.Release();
        }
    }

    /// <summary>
    /// The caller must hold _serialSemaphore. Empties the queue, marks the command active, writes
    /// it with CRLF, then checks the queue about every 10 ms until a terminal code or the timeout.
    /// On timeout it returns whatever arrived, possibly nothing, without throwing.
    /// </summary>
    private async Task<List<string>> SendCommandCoreAsync(string command, int timeoutMs)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        ValidateCommand(command);

        // Clean stale responses from previous interactions
        while (_responseQueue.TryDequeue(out _)) { }

        // Set before the write so a reply that arrives at once is already tied to this command;
        // the finally clears it even on failure.
        Volatile.Write(ref _activeCommand, command);
        try
        {
            try
            {
                _serialPort.WriteLine(command);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing to serial port {PortName}", _portName);
                // A failed write closes the port and rethrows the original exception.
                Close();
                throw;
            }

            var responses = new List<string>();
            var stopwatch = Stopwatch.StartNew();

            while (stopwatch.ElapsedMilliseconds < timeoutMs && !_cts.IsCancellationRequested)
            {
                if (_responseQueue.TryDequeue(out var res))
                {
                    responses.Add(res);
                    if (IsTerminalCode(res))
                        break;
                }
                // Once Dispose cancels _cts, this delay throws OperationCanceledException instead
                // of returning the lines collected so far.
                await Task.Delay(10, _cts.Token).ConfigureAwait(false);
            }

            return responses;
        }
        finally
        {
            Volatile.Write(ref _activeCommand, null);
        }
    }

    /// <summary>
    /// Sends only the data phase, so the caller must already have the "&gt;" prompt, for example
    /// from SendCommandAsync("AT+CMGS=…"). Returns true only on OK; ERROR and timeout both give
    /// false.
    /// </summary>
    public async Task<bool> SendSmsDataAsync(string message, int timeoutMs = 10000)
    {
        if (!IsConnected || _serialPort == null)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));

        await _serialSemaphore.WaitAsync(_cts.Token);
        try
        {
            return await SendSmsDataCoreAsync(message, timeoutMs).ConfigureAwait(false) == SmsDataResult.Confirmed;
        }
        finally
        {
            _serialSemaphore.Release();
        }
    }

    /// <summary>
    /// The caller must hold the semaphore. Writes the text followed by Ctrl-Z (0x1A), which ends
    /// SMS input, then waits for OK or an ERROR line and skips anything else, such as +CMGS:.
    /// </summary>
    private async Task<SmsDataResult> SendSmsDataCoreAsync(string message, int timeoutMs)
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        while (_responseQueue.TryDequeue(out _)) { }

        try
        {
            _serialPort.Write(message + (char)0x1A);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error writing SMS data to {PortName}", _portName);
            Close();
            return SmsDataResult.TimedOut;
        }

        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs && !_cts.IsCancellationRequested)
        {
            if (_responseQueue.TryDequeue(out var res))
            {
                if (res == "OK")
                {
                    return SmsDataResult.Confirmed;
                }
                else if (res == "ERROR" || res.Contains("ERROR:", StringComparison.OrdinalIgnoreCase))
                {
                    return SmsDataResult.Rejected;
                }
            }
            await Task.Delay(10, _cts.Token).ConfigureAwait(false);
        }

        return SmsDataResult.TimedOut;
    }

    /// <summary>
    /// Sends a multi-part PDU SMS as one locked transaction so no other command can slip in. It
    /// switches to PDU mode, then for each chunk sends AT+CMGS, checks for the prompt and writes
    /// the data, pausing 1.2 s between chunks, and restores text mode at the end whatever happened.
    /// onChunk gets the 1-based chunk number and the total before each chunk is sent.
    /// SmsDeliveryUncertainException marks cases where a chunk may already have gone out.
    /// </summary>
    public async Task SendPduSmsTransactionAsync(IReadOnlyList<string> pdus, Action<int, int>? onChunk = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdus);
        if (pdus.Count == 0)
        {
            throw new ArgumentException("At least one PDU chunk is required.", nameof(pdus));
        }

        if (!IsConnected || _serialPort == null)
        {
            throw new InvalidOperationException("Serial port is not open.");
        }

        // Either Dispose or the caller's token stops the wait for the lock, the chunk loop and the
        // pause between chunks; the Core calls themselves watch only _cts.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, cancellationToken);
        await _serialSemaphore.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        try
        {
            var modeResponses = await SendCommandCoreAsync("AT+CMGF=0", 1500).ConfigureAwait(false);
            // Any response line containing ERROR aborts before any chunk is sent; an empty
            // response is accepted.
            if (modeResponses.Any(line => line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("SIM800L rejected PDU SMS mode.");
            }

            for (int i = 0; i < pdus.Count; i++)
            {
                linkedCts.Token.ThrowIfCancellationRequested();
                var pdu = pdus[i];
                // The length for AT+CMGS counts the hex PDU in bytes, two digits each, minus one
                // leading byte: a 40-character PDU gives 20 − 1 = 19.
                var pduBytes = pdu.Length / 2 - 1;
                onChunk?.Invoke(i + 1, pdus.Count);

                var prompt = await SendCommandCoreAsync($"AT+CMGS={pduBytes}", 7000).ConfigureAwait(false);
                // Without the prompt nothing of this chunk was sent, so this is a plain failure;
                // earlier chunks were already confirmed.
                if (!prompt.Any(line => line.Trim() == ">"))
                {
                    var detail = prompt.Count == 0 ? "No response" : string.Join(" | ", prompt);
                    throw new InvalidOperationException($"SIM800L did not return the SMS data prompt. Response: {detail}");
                }

                SmsDataResult confirmation;
                try
                {
                    confirmation = await SendSmsDataCoreAsync(pdu, 20000).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation not caused by the caller's token comes from Dispose while the
                    // confirmation was awaited. The PDU was already written, so the chunk is
                    // reported as uncertain rather than failed.
                    throw new SmsDeliveryUncertainException(
                        $"Serial connection ended while confirming SMS PDU chunk {i + 1}; delivery state is unknown.");
                }

                if (confirmation == SmsDataResult.Rejected)
                {
                    throw new InvalidOperationException($"SIM800L rejected SMS PDU chunk {i + 1}.");
                }

                if (confirmation == SmsDataResult.TimedOut)
                {
                    // A timeout, or a failed data write, is uncertain because the modem may have
                    // sent the message without its OK arriving here.
                    throw new SmsDeliveryUncertainException($"SIM800L did not confirm SMS PDU chunk {i + 1}; delivery state is unknown.");
                }

                if (i + 1 < pdus.Count)
                {
                    await Task.Delay(1200, linkedCts.Token).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            try
            {
                // Text mode is restored only if the port is still open. A failure here is logged
                // at debug level so it cannot replace the original exception, and the semaphore is
                // released last so no other caller sees PDU mode.
                if (_serialPort?.IsOpen == true)
                {
                    await SendCommandCoreAsync("AT+CMGF=1", 1000).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not restore SIM800L SMS text mode after PDU transaction");
            }

            _serialSemaphore.Release();
        }
    }

    /// <summary>
    /// Writes the raw bytes with no framing and waits up to 30 s for OK (true) or a line containing
    /// ERROR (false). Unlike the other senders, it logs any exception thrown after taking the lock,
    /// including cancellation by Dispose, and returns false.
    /// </summary>
    public async Task<bool> SendBinaryDataAsync(byte[] data, int timeoutMs = 30000)
    {
        if (!IsConnected || _serialPort == null)
            throw new InvalidOperationException("Serial port is not open.");

        await _serialSemaphore.WaitAsync(_cts.Token);
        try
        {
            // Clean stale responses from previous interactions
            while (_responseQueue.TryDequeue(out _)) { }

            try
            {
                _serialPort.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing binary data to {PortName}", _portName);
                Close();
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs && !_cts.IsCancellationRequested)
            {
                if (_responseQueue.TryDequeue(out var res))
                {
                    var trimmed = res.Trim();
                    if (trimmed == "OK")
                        return true;
                    else if (trimmed.Contains("ERROR"))
                        return false;
                }
                await Task.Delay(10, _cts.Token);
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending binary data");
            return false;
        }
        finally
        {
            _serialSemaphore.Release();
        }
    }

    /// <summary>
    /// Can be called repeatedly; with no port it only raises the false status. The handler is
    /// detached first so no handler runs against a port being torn down, and the field is always
    /// nulled so IsConnected reads false. Errors are logged, never thrown.
    /// </summary>
    public void Close()
    {
        try
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= SerialPort_DataReceived;
                try
                {
                    if (_serialPort.IsOpen)
                    {
                        // Clean buffers to prevent blocking since modem might remain sending data
                        _serialPort.DiscardInBuffer();
                        _serialPort.DiscardOutBuffer();
                        _serialPort.Close();
                    }
                }
                catch (System.IO.IOException ex) when (ex.Message.Contains("functioning"))
                {
                    _logger.LogWarning("Device disconnected unexpectedly on {PortName}", _portName);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("Soft error during port close on {PortName}: {Message}", _portName, ex.Message);
                }
                finally
                {
                    try
                    {
                        _serialPort.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Error disposing serial port {PortName}", _portName);
                    }
                    _serialPort = null;
                }
            }
            // Raised on every call, even when no port was open.
            PublishConnectionStatus(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical error closing port {PortName}", _portName);
        }
    }

    /// <summary>
    /// Cancelling _cts first ends pending waits and polling loops; a second call returns at once
    /// because the token is already cancelled.
    /// </summary>
    public void Dispose()
    {
        if (_cts.IsCancellationRequested)
            return;

        _cts.Cancel();
        Close();
        GC.SuppressFinalize(this);
    }
}
