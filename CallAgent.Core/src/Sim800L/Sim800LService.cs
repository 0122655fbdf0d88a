/*
 * Finds the modem by trying port and baud pairs, sets it up, saves the pair that worked, and then
 * polls signal and temperature every five seconds until the link drops. Each line the connector
 * reports goes through HandleLine, which moves a call state (Idle, Dialing, Ringing, Connected)
 * kept under _sync, and starts SIM reads for new messages. Commands from the public methods run
 * inside ExclusiveAsync, one sequence at a time, while InitializeAsync sends its set-up commands
 * directly. A lost port, a failed connector or Dispose ends any call, stops the poll and releases
 * the connector.
 */
using System.Globalization;
using System.IO.Ports;
using CallAgent.Core.Interfaces;
using CallAgent.Core.Models;

namespace CallAgent.Core.Sim800L;

/// <summary>
/// The modem driver: runs the SIM800 series AT commands over one Sim800LConnector. Calls and SMS
/// are followed through the module's unsolicited lines; multi-command sequences (PDU-mode reads,
/// file writes, the state poll) hold one lock so no other command falls between their steps.
/// </summary>
public sealed class Sim800LService : ISim800LService, IDisposable
{
    /// <summary>
    /// Order in which each port is tried; with a specific port the stored baud rate is put in front
    /// of these.
    /// </summary>
    private static readonly int[] BaudRates = { 9600, 115200, 57600, 38400, 19200 };
    /// <summary>
    /// Pause between two successful polls; a failed poll retries after 500 ms instead.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Every path built by ModulePath starts here, and GetModuleFilesAsync lists it by default.
    /// </summary>
    private const string ModuleUserDirectory = @"C:\User\";
    /// <summary>
    /// A 25,000-byte file is written as chunks of 10240, 10240 and 4520 bytes.
    /// </summary>
    private const int FileWriteChunk = 10240;

    private readonly ISettingsService _settings;
    private readonly ILogger<Sim800LService> _logger;
    /// <summary>
    /// Single slot taken by ExclusiveAsync; a SemaphoreSlim is not reentrant, so a delegate run
    /// inside it must call CommandAsync directly and never a public method that takes the lock
    /// again, or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _sequenceLock = new(1, 1);
    /// <summary>
    /// Guards _connected, _callState and _callId transitions; events are raised after the lock is
    /// left.
    /// </summary>
    private readonly object _sync = new();
    private Sim800LConnector? _connector;
    private CancellationTokenSource? _pollCts;
    private bool _connected;
    private CallState _callState = CallState.Idle;
    /// <summary>
    /// Bumped at every call start and end, so delayed work such as the dial timeout can tell
    /// whether its call is still the current one.
    /// </summary>
    private int _callId;
    /// <summary>
    /// GetSignalStrengthAsync never returns -1, so the first poll after a connect always raises
    /// OnSignalStrengthChanged.
    /// </summary>
    private int _lastSignal = -1;
    private double _lastTemperature = double.NaN;

    public event Action<int, string, string>? OnSmsReceived;
    public event Action<string>? OnIncomingCall;
    public event Action<CallState>? OnCallStateChanged;
    public event Action<string>? OnRawDataReceived;
    public event Action<bool>? OnConnectionStatusChanged;
    public event Action<int>? OnSignalStrengthChanged;
    public event Action<double>? OnTemperatureChanged;

    public Sim800LService(ISettingsService settings, ILogger<Sim800LService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Needs both the driver's flag and the connector's own state; the flag is cleared before the
    /// connector is disposed.
    /// </summary>
    public bool IsConnected => _connected && _connector?.IsConnected == true;
    /// <summary>
    /// Busy, NoAnswer and Disconnected are only reported through OnCallStateChanged; EndCall puts
    /// the stored state back to Idle.
    /// </summary>
    public bool IsCallActive => _callState is CallState.Dialing or CallState.Ringing or CallState.Connected;
    public string? ConnectedPort => IsConnected ? _connector?.PortName : null;
    public int ConnectedBaudRate => IsConnected ? _connector?.BaudRate ?? 0 : 0;
    public string ModelName { get; private set; } = string.Empty;

    public void LogToUI(string message) => OnRawDataReceived?.Invoke(message);

    public async Task<bool> InitializeAsync(string? specificPort = null)
    {
        // Tears down a live connection first (events, poll, call); it does nothing when nothing
        // was connected.
        HandleDisconnected();
        // The earlier port is released before any open, since a COM port admits one user.
        Interlocked.Exchange(ref _connector, null)?.Dispose();

        // Tried in list order; the first pair that opens wins and the rest are never tried.
        var candidates = new List<(string Port, int Baud)>();
        var lastBaud = _settings.LastBaudRate;
        if (!string.IsNullOrWhiteSpace(specificPort))
        {
            // With LastBaudRate 115200 this gives 115200, 9600, 115200, 57600, 38400, 19200, and
            // Distinct drops the second 115200; a stored 0 is filtered out.
            candidates.AddRange(BaudRates.Prepend(lastBaud).Where(b => b > 0).Select(b => (specificPort, b)));
        }
        else
        {
            // The stored port is tried first with its stored baud, or with 9600 when none was
            // stored, before the full scan.
            if (!string.IsNullOrWhiteSpace(_settings.LastPort))
                candidates.Add((_settings.LastPort, lastBaud > 0 ? lastBaud : BaudRates[0]));
            foreach (var port in SerialPort.GetPortNames())
                candidates.AddRange(BaudRates.Select(b => (port, b)));
        }

        // Distinct removes pairs listed twice, such as the stored pair showing up again in the
        // scan.
        foreach (var (port, baud) in candidates.Distinct())
        {
            // Skips ports that are gone, including a stored LastPort that no longer exists.
            if (!SerialPort.GetPortNames().Contains(port)) continue;
            var connector = new Sim800LConnector(port, baud, _logger);
            if (!await connector.OpenAsync().ConfigureAwait(false))
            {
                connector.Dispose();
                continue;
            }

            // The closure compares with _connector, so a connector replaced by a later
            // InitializeAsync cannot tear down the new one.
            connector.OnUnsolicitedResultReceived += HandleLine;
            connector.OnConnectionStatusChanged += up => { if (!up && _connector == connector) HandleDisconnected(); };
            _connector = connector;
            _connected = true;
            // A rejected set-up command is only logged; the connection still counts as made.
            await SetUpModuleAsync().ConfigureAwait(false);

            // Saved so the next start tries this pair before scanning.
            _settings.LastPort = port;
            _settings.LastBaudRate = baud;
            _settings.Save();
            _logger.LogInformation("Module {Model} connected on {Port} at {Baud}", ModelName, port, baud);
            OnConnectionStatusChanged?.Invoke(true);

            // Cancelled by HandleDisconnected and Dispose; the task is not awaited, and its loop
            // catches its own failures.
            _pollCts = new CancellationTokenSource();
            _ = PollAsync(connector, _pollCts.Token);
            return true;
        }

        _logger.LogWarning("No module answered on any serial port");
        return false;
    }

    private async Task SetUpModuleAsync()
    {
        // Echo off, SMS text mode, caller id, +CMTI for new messages stored on the SIM, and
        // MO RING / MO CONNECTED for the progress of outgoing calls.
        foreach (var command in new[] { "ATE0", "AT+CMGF=1", "AT+CLIP=1", "AT+CNMI=2,1,0,0,0", "AT+MORING=1" })
        {
            if (!IsOk(await CommandAsync(command).ConfigureAwait(false)))
                _logger.LogWarning("Module did not accept {Command}", command);
        }

        var model = await CommandAsync("AT+CGMM").ConfigureAwait(false);
        // The model is the first line that is not OK, not an error and not an echoed AT command;
        // empty when none is left.
        ModelName = model.FirstOrDefault(l => l != "OK" && !l.Contains("ERROR") && !l.StartsWith("AT", StringComparison.OrdinalIgnoreCase))?.Trim() ?? string.Empty;
    }

    private async Task PollAsync(Sim800LConnector connector, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A port missing from the system list counts as lost even if the connector has not
            // noticed yet.
            if (!connector.IsConnected || !SerialPort.GetPortNames().Contains(connector.PortName))
            {
                _logger.LogWarning("Serial port {Port} went away", connector.PortName);
                HandleDisconnected();
                return;
            }

            try
            {
                // Each query takes the sequence lock on its own, so a poll can wait behind an
                // upload or a PDU read.
                var signal = await GetSignalStrengthAsync().ConfigureAwait(false);
                if (signal != _lastSignal)
                {
                    _lastSignal = signal;
                    OnSignalStrengthChanged?.Invoke(signal);
                }

                var temperature = await GetTemperatureAsync().ConfigureAwait(false);
                // A module that gives no temperature returns NaN and never raises the event.
                if (!double.IsNaN(temperature) && !temperature.Equals(_lastTemperature))
                {
                    _lastTemperature = temperature;
                    OnTemperatureChanged?.Invoke(temperature);
                }

                // Cancellation during this delay lands in the OperationCanceledException branch
                // and ends the poll.
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Module state poll failed");
                // A failed query, such as a timed-out command, retries after 500 ms; this delay
                // ignores the token, and the loop checks it on the next pass.
                await Task.Delay(500, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private void HandleDisconnected()
    {
        Sim800LConnector? connector;
        // Testing and clearing _connected under one lock lets only the first of the poll and the
        // connector event run the teardown.
        lock (_sync)
        {
            if (!_connected) return;
            _connected = false;
            connector = _connector;
            _pollCts?.Cancel();
        }

        EndCall(CallState.Disconnected);
        _lastSignal = -1;
        _lastTemperature = double.NaN;
        OnConnectionStatusChanged?.Invoke(false);
        // Disposal runs on a worker thread, because this method can be called from the connector's
        // own status event.
        _ = Task.Run(() => connector?.Dispose());
    }

    /// <summary>Every line from the module; the unsolicited ones drive calls and SMS.</summary>
    private void HandleLine(string line)
    {
        OnRawDataReceived?.Invoke(line);

        if (line.StartsWith("+CLIP:"))
        {
            // The number is the text between the first two quotes: `+CLIP: "12345",129` gives
            // 12345, and a line without quotes gives an empty string.
            var number = line.Split('"').ElementAtOrDefault(1) ?? string.Empty;
            lock (_sync)
            {
                // RING and +CLIP repeat while the call rings; only the first announces it.
                if (_callState != CallState.Idle) return;
                _callState = CallState.Ringing;
                // A new id marks this ringing call, so a pending dial timeout from an earlier call
                // no longer matches.
                _callId++;
            }
            OnIncomingCall?.Invoke(number);
            OnCallStateChanged?.Invoke(CallState.Ringing);
        }
        else if (line.StartsWith("MO CONNECTED") || line.StartsWith("+COLP:"))
        {
            // Both lines mean the far end picked up; repeats do nothing, since SetConnected acts
            // only from Dialing or Ringing.
            SetConnected();
        }
        else if (line == "BUSY") EndCall(CallState.Busy);
        else if (line == "NO ANSWER") EndCall(CallState.NoAnswer);
        else if (line == "NO CARRIER") EndCall(CallState.Disconnected);
        else if (line.StartsWith("+CMTI:") && int.TryParse(line[(line.LastIndexOf(',') + 1)..].Trim(), out var index))
        {
            // "+CMTI: "SM",3" gives index 3; the read runs off this handler because it waits for
            // the sequence lock and the module's reply.
            _ = Task.Run(() => ReadNewMessageAsync(index));
        }
    }

    private void SetConnected()
    {
        lock (_sync)
        {
            // Only an outgoing call still dialing or an incoming call still ringing can become
            // Connected.
            if (_callState is not (CallState.Dialing or CallState.Ringing)) return;
            _callState = CallState.Connected;
        }
        OnCallStateChanged?.Invoke(CallState.Connected);
    }

    private void EndCall(CallState final)
    {
        lock (_sync)
        {
            // Idle means no call to end, so a second NO CARRIER after a hang-up raises no event.
            if (!IsCallActive) return;
            _callState = CallState.Idle;
            _callId++;
        }
        OnCallStateChanged?.Invoke(final);
    }

    /// <summary>
    /// A timeout of 0 means no automatic hang-up.
    /// </summary>
    public Task DialAsync(string phoneNumber) => DialAsync(phoneNumber, 0);

    public async Task DialAsync(string phoneNumber, int timeoutMilliseconds)
    {
        if (!PhoneHelper.IsDialablePhoneNumber(phoneNumber))
            throw new ArgumentException("Not a dialable number.", nameof(phoneNumber));
        if (!IsConnected) throw new InvalidOperationException("The module is not connected.");
        // Only ASCII digits and '+' are dialed: "+12 (345) 67-89" becomes "+123456789".
        var dial = new string(phoneNumber.Where(c => char.IsAsciiDigit(c) || c == '+').ToArray());

        int callId;
        lock (_sync)
        {
            // Checking and setting under one lock keeps two concurrent dials from both starting.
            if (IsCallActive) throw new InvalidOperationException("A call is already in progress.");
            _callState = CallState.Dialing;
            callId = ++_callId;
        }
        OnCallStateChanged?.Invoke(CallState.Dialing);

        List<string> reply;
        try
        {
            // The semicolon after the number makes ATD place a voice call; the reply may take up
            // to 10 seconds.
            reply = await ExclusiveAsync(() => CommandAsync($"ATD{dial};", 10000)).ConfigureAwait(false);
        }
        catch
        {
            // Any failure sending the command returns the state to Idle and reports Disconnected
            // before the error is rethrown.
            EndCall(CallState.Disconnected);
            throw;
        }

        if (!IsOk(reply))
        {
            // BUSY, NO CARRIER or NO ANSWER as the reply have already ended the call.
            if (!IsCallActive) return;
            EndCall(CallState.Disconnected);
            throw new InvalidOperationException($"The module refused the call: {string.Join(" | ", reply)}");
        }

        // With a timeout of 30000 and no pick-up within 30 s, the call is hung up and reported as
        // NoAnswer; a call that connected, ended or was replaced is left alone.
        if (timeoutMilliseconds > 0)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(timeoutMilliseconds).ConfigureAwait(false);
                lock (_sync)
                {
                    if (_callId != callId || _callState != CallState.Dialing) return;
                }
                try
                {
                    await ExclusiveAsync(() => CommandAsync("ATH")).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Hang-up after the dial timeout failed");
                }
                EndCall(CallState.NoAnswer);
            });
        }
    }

    public async Task AnswerAsync()
    {
        // On OK, SetConnected moves a ringing call to Connected; a failed answer throws only while
        // the call is still active.
        var reply = await ExclusiveAsync(() => CommandAsync("ATA", 10000)).ConfigureAwait(false);
        if (IsOk(reply)) SetConnected();
        else if (IsCallActive) throw new InvalidOperationException($"The module did not answer the call: {string.Join(" | ", reply)}");
    }

    public async Task HangupAsync()
    {
        var reply = await ExclusiveAsync(() => CommandAsync("ATH")).ConfigureAwait(false);
        // Runs even when the module refuses, so the stored state is Idle before the error is
        // thrown.
        EndCall(CallState.Disconnected);
        if (!IsOk(reply)) throw new InvalidOperationException($"The module did not hang up: {string.Join(" | ", reply)}");
    }

    public async Task SendSmsAsync(string phoneNumber, string message)
    {
        if (!PhoneHelper.IsDialablePhoneNumber(phoneNumber))
            throw new ArgumentException("Not a valid destination number.", nameof(phoneNumber));
        // Encoding and the number check happen before the lock is taken; the PDU count is only
        // logged.
        var pdus = PduHelper.CreateSubmitPdus(phoneNumber.Trim(), message);
        var connector = _connector ?? throw new InvalidOperationException("The module is not connected.");
        await ExclusiveAsync(async () =>
        {
            OnRawDataReceived?.Invoke($"AT+CMGS ({pdus.Count} PDU)");
            await connector.SendPduSmsTransactionAsync(pdus).ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
    }

    public Task<List<SmsMessage>> GetMessagesAsync() =>
        ExclusiveAsync(async () => ParseMessages(await PduModeAsync("AT+CMGL=4").ConfigureAwait(false)));

    private async Task ReadNewMessageAsync(int index)
    {
        try
        {
            // A +CMGR reply gives ModuleIndex 0, so the event passes on the index from the +CMTI
            // line instead.
            var reply = await ExclusiveAsync(() => PduModeAsync($"AT+CMGR={index}")).ConfigureAwait(false);
            var message = ParseMessages(reply).FirstOrDefault();
            if (message == null)
            {
                _logger.LogWarning("New message {Index} could not be read", index);
                return;
            }
            OnSmsReceived?.Invoke(index, message.Sender, message.Content);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading new message {Index} failed", index);
        }
    }

    /// <summary>Runs one read in PDU mode, so any alphabet is read exactly, then restores text mode.</summary>
    private async Task<List<string>> PduModeAsync(string command)
    {
        // The switch to PDU mode and back has to share one ExclusiveAsync with the read, or
        // another command could run in PDU mode; both callers do so.
        await CommandAsync("AT+CMGF=0").ConfigureAwait(false);
        try
        {
            return await CommandAsync(command, 15000).ConfigureAwait(false);
        }
        finally
        {
            await CommandAsync("AT+CMGF=1").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// "+CMGL: index,stat,,length" (or "+CMGR: stat,,length") followed by the PDU line. Only
    /// received messages (stat 0 unread, 1 read) are SMS-DELIVER PDUs.
    /// </summary>
    private List<SmsMessage> ParseMessages(List<string> reply)
    {
        var messages = new List<SmsMessage>();
        // A header on the last line has no PDU line after it and is skipped.
        for (int i = 0; i + 1 < reply.Count; i++)
        {
            var isList = reply[i].StartsWith("+CMGL:");
            if (!isList && !reply[i].StartsWith("+CMGR:")) continue;
            // "+CMGL: 3,1,,24" loses its six-character prefix and gives index 3 and stat 1;
            // int.Parse accepts the leading space.
            var fields = reply[i][6..].Split(',');
            var index = isList ? int.Parse(fields[0], CultureInfo.InvariantCulture) : 0;
            var stat = int.Parse(fields[isList ? 1 : 0], CultureInfo.InvariantCulture);
            if (stat > 1) continue;
            try
            {
                // A PDU that fails to decode is logged and skipped; the other messages are still
                // returned.
                var (sender, text, timestamp) = PduHelper.DecodeDeliver(reply[i + 1]);
                messages.Add(new SmsMessage
                {
                    ModuleIndex = index,
                    Sender = sender,
                    PhoneNumber = sender,
                    Content = text,
                    Timestamp = timestamp == default ? DateTime.Now : timestamp,
                    IsIncoming = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Message {Index} on the SIM could not be decoded", index);
            }
        }
        return messages;
    }

    /// <summary>
    /// True only when the module answers OK for that slot.
    /// </summary>
    public async Task<bool> DeleteMessageFromModuleAsync(int index) =>
        IsOk(await ExclusiveAsync(() => CommandAsync($"AT+CMGD={index}")).ConfigureAwait(false));

    public async Task<int> GetSignalStrengthAsync()
    {
        var line = (await ExclusiveAsync(() => CommandAsync("AT+CSQ")).ConfigureAwait(false)).FirstOrDefault(l => l.StartsWith("+CSQ:"));
        // "+CSQ: 18,0" gives 18; a missing or unreadable reply gives 99, the value the standard
        // uses for an unknown signal.
        return line != null && int.TryParse(line[5..].Split(',')[0].Trim(), out var rssi) ? rssi : 99;
    }

    public async Task<string> GetNetworkStatusAsync()
    {
        var (reg, ops) = await ExclusiveAsync(async () =>
            (await CommandAsync("AT+CREG?").ConfigureAwait(false), await CommandAsync("AT+COPS?").ConfigureAwait(false))).ConfigureAwait(false);
        // "+CREG: 0,1" gives stat "1", Registered (Home); a reply with a single field falls to
        // Unknown.
        var stat = reg.FirstOrDefault(l => l.StartsWith("+CREG:"))?.Split(',').ElementAtOrDefault(1)?.Trim();
        var registration = stat switch
        {
            "1" => "Registered (Home)",
            "5" => "Registered (Roaming)",
            "2" => "Searching",
            "3" => "Registration Denied",
            "0" => "Not Registered",
            _ => "Unknown"
        };
        // The operator is the first quoted field, as in `+COPS: 0,0,"Name"`; no quotes gives None.
        var name = ops.FirstOrDefault(l => l.StartsWith("+COPS:"))?.Split('"').ElementAtOrDefault(1);
        return $"{registration} | Operator: {(string.IsNullOrWhiteSpace(name) ? "None" : name)}";
    }

    public async Task<bool> CheckSimCardStatusAsync() =>
        (await ExclusiveAsync(() => CommandAsync("AT+CPIN?")).ConfigureAwait(false)).Any(l => l.Contains("+CPIN: READY"));

    /// <summary>AT+CMTE? gives "+CMTE: mode,temperature"; NaN when the module does not report it.</summary>
    public async Task<double> GetTemperatureAsync()
    {
        var line = (await ExclusiveAsync(() => CommandAsync("AT+CMTE?")).ConfigureAwait(false)).FirstOrDefault(l => l.StartsWith("+CMTE:"));
        // The value after the last comma is read with the invariant culture, so "+CMTE: 0,36.5"
        // gives 36.5 whatever the local decimal sign.
        return line != null && double.TryParse(line[(line.LastIndexOf(',') + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
            ? t
            : double.NaN;
    }

    public Task<List<string>> ExecuteRawCommandAsync(string command) =>
        ExclusiveAsync(() => CommandAsync(command.Trim(), 10000));

    public async Task<bool> UploadAmrFileAsync(string localPath, string remoteName)
    {
        // The whole file is read into memory before the lock is taken.
        var data = await File.ReadAllBytesAsync(localPath).ConfigureAwait(false);
        var path = ModulePath(remoteName);
        var connector = _connector ?? throw new InvalidOperationException("The module is not connected.");
        return await ExclusiveAsync(async () =>
        {
            // The delete result is ignored, as the file may not exist yet; only the create must
            // succeed.
            await CommandAsync($"AT+FSDEL={path}").ConfigureAwait(false);
            if (!IsOk(await CommandAsync($"AT+FSCREATE={path}").ConfigureAwait(false))) return false;
            // AT+FSWRITE takes at most 10240 bytes at once; mode 0 writes from the start, 1 appends.
            for (int offset = 0; offset < data.Length; offset += FileWriteChunk)
            {
                var chunk = data.AsSpan(offset, Math.Min(FileWriteChunk, data.Length - offset)).ToArray();
                var prompt = await CommandAsync($"AT+FSWRITE={path},{(offset == 0 ? 0 : 1)},{chunk.Length},10").ConfigureAwait(false);
                // Writing stops at the first chunk without a ">" prompt or with a failed send, and
                // the partly written file stays on the module.
                if (!prompt.Contains(">") || !await connector.SendBinaryDataAsync(chunk).ConfigureAwait(false))
                {
                    _logger.LogWarning("Writing {Path} on the module failed at byte {Offset}", path, offset);
                    return false;
                }
            }
            return true;
        }).ConfigureAwait(false);
    }

    public async Task<List<string>> GetModuleFilesAsync(string path = ModuleUserDirectory)
    {
        var reply = await ExclusiveAsync(() => CommandAsync($"AT+FSLS={path}")).ConfigureAwait(false);
        if (!IsOk(reply)) return new List<string>();
        // Drops OK, directory entries ending in a backslash and +FSLS lines; a reply without OK
        // gives an empty list.
        return reply.Where(l => l != "OK" && !l.EndsWith('\\') && !l.StartsWith("+FSLS")).Select(l => l.Trim()).ToList();
    }

    /// <summary>AT+CREC=4 plays a module file into the call; AT+CREC=5 stops it.</summary>
    public async Task<bool> PlayInternalAmrAsync(string fileName) =>
        IsOk(await ExclusiveAsync(() => CommandAsync($"AT+CREC=4,\"{ModulePath(fileName)}\",0,100")).ConfigureAwait(false));

    public async Task<bool> StopInternalAmrAsync() =>
        IsOk(await ExclusiveAsync(() => CommandAsync("AT+CREC=5")).ConfigureAwait(false));

    public async Task<bool> FormatModuleMemoryAsync()
    {
        // Every file is attempted; each delete takes the lock separately, and one failure makes
        // the result false.
        var files = await GetModuleFilesAsync().ConfigureAwait(false);
        var ok = true;
        foreach (var file in files)
            ok &= IsOk(await ExclusiveAsync(() => CommandAsync($"AT+FSDEL={ModulePath(file)}")).ConfigureAwait(false));
        return ok;
    }

    /// <summary>0-100 onto the module's microphone gain levels 0-15 (AT+CMIC, main channel).</summary>
    public async Task<bool> SetMicGainAsync(int gain)
    {
        // Math.Round rounds halves to even, so a gain of 70 gives 10.5 and then level 10, while 50
        // gives 7.5 and then 8.
        var level = (int)Math.Round(Math.Clamp(gain, 0, 100) * 15 / 100.0);
        return IsOk(await ExclusiveAsync(() => CommandAsync($"AT+CMIC=0,{level}")).ConfigureAwait(false));
    }

    private static string ModulePath(string name)
    {
        // Only the last path segment is kept: "C:\User\a.amr" gives "a.amr".
        var file = name.Contains('\\') ? name[(name.LastIndexOf('\\') + 1)..] : Path.GetFileName(name);
        // The name is placed inside AT commands, where a quote, comma or line break would end the
        // argument or the command.
        if (string.IsNullOrWhiteSpace(file) || file.IndexOfAny(new[] { '"', ',', '\r', '\n' }) >= 0)
            throw new ArgumentException("Not a valid module file name.", nameof(name));
        return ModuleUserDirectory + file;
    }

    /// <summary>
    /// OK counts only as a whole reply line.
    /// </summary>
    private static bool IsOk(List<string> reply) => reply.Any(l => l == "OK");

    private async Task<T> ExclusiveAsync<T>(Func<Task<T>> action)
    {
        // Waits without a timeout or token, so a hung sequence blocks every later command.
        await _sequenceLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _sequenceLock.Release();
        }
    }

    private Task<List<string>> CommandAsync(string command, int timeoutMs = 5000)
    {
        // _connector is read once, so a concurrent Dispose cannot swap it between the check and
        // the send.
        var connector = _connector;
        if (!_connected || connector == null || !connector.IsConnected)
            throw new InvalidOperationException("The module is not connected.");
        OnRawDataReceived?.Invoke(command);
        return connector.SendCommandAsync(command, timeoutMs);
    }

    /// <summary>
    /// Unlike HandleDisconnected, this raises no events and clears _connector; the poll stops
    /// through its token.
    /// </summary>
    public void Dispose()
    {
        Sim800LConnector? connector;
        lock (_sync)
        {
            _connected = false;
            connector = _connector;
            _connector = null;
            _pollCts?.Cancel();
        }
        connector?.Dispose();
    }
}
