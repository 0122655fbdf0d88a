// Stand-in for a SIM800-series GSM modem (a device), for running CallAgent's modem driver where no
// modem is attached. It answers the AT commands the driver sends the way the SIM800 series does,
// from real state: messages on the SIM (SMS-DELIVER PDUs at their indexes), the call in progress,
// the module's files under C:\User\, and SMS-SUBMIT PDUs decoded back into number and text.
// The serial side is a pseudo-terminal made by socat and linked at $SIM800L_PORT; a line-based
// control connection on 127.0.0.1 acts for the network (ring, sms, answer, busy, noanswer, hangup)
// and reads what the modem sent (state, sent). with-modem.sh starts it. Usage:
//   Sim800LStandIn <file to write the control port to>
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

var portPath = Environment.GetEnvironmentVariable("SIM800L_PORT") ?? "/dev/ttyUSB0";
var modem = new Modem(portPath, Environment.GetEnvironmentVariable("SIM800L_MODEL") ?? "SIMCOM_SIM800C",
    int.TryParse(Environment.GetEnvironmentVariable("SIM800L_RING_MS"), out var ringMs) ? ringMs : 3000);

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var controlPort = ((IPEndPoint)listener.LocalEndpoint).Port;
using var stop = new CancellationTokenSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });

modem.Plug();
if (args.Length > 0) File.WriteAllText(args[0], controlPort.ToString());
Console.Error.WriteLine($"SIM800 stand-in on {portPath}; control on 127.0.0.1:{controlPort}");
_ = Task.Run(async () =>
{
    while (!stop.IsCancellationRequested)
    {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        _ = Task.Run(() => modem.ServeControlAsync(client));
    }
});
try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
modem.Unplug();

sealed class Modem
{
    const string UserDir = @"C:\User\";
    const string Gsm7 = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
                        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    const string Gsm7Ext = "\n\f\u0014^\u0028{\u0029}\u002F\\\u003C[\u003D~\u003E]\u0040|\u0065€";

    readonly object _lock = new();
    readonly string _port, _model;
    readonly int _ringMs;
    Process? _socat;
    bool _plugged;

    // Settings (reset at power-up, that is at plug).
    bool _echo = true, _clip, _moring, _colp;
    int _cmgf, _cnmiMt, _micLevel = 8;
    // Radio and SIM.
    int _rssi = 20;
    double _temperature = 31.5;
    string _operator = "IR-MCI";
    // Storage and calls.
    readonly SortedDictionary<int, (int Stat, string Pdu)> _sim = new();
    readonly Dictionary<string, byte[]> _files = new();
    readonly Dictionary<string, string?[]> _partial = new();
    readonly List<object> _sent = new();
    string _call = "idle", _callNumber = "";
    string? _playing;
    bool _rejectNextSms;
    int _mr;

    // Serial input state.
    enum Input { Command, SmsData, FileData }
    Input _input = Input.Command;
    readonly List<byte> _buffer = new();
    int _expected;
    string _filePath = "";
    bool _append, _afterCr;

    public Modem(string port, string model, int ringMs) => (_port, _model, _ringMs) = (port, model, ringMs);

    // ---- the serial side -------------------------------------------------------------------

    public void Plug()
    {
        lock (_lock)
        {
            if (_plugged) return;
            _plugged = true;
            (_echo, _clip, _moring, _colp, _cmgf, _cnmiMt, _input) = (true, false, false, false, 0, 0, Input.Command);
            _buffer.Clear();
            try { Directory.CreateDirectory($"/sys/class/tty/{Path.GetFileName(_port)}/device/tty"); } catch (Exception) { }
        }
        _ = Task.Run(RunSocatAsync);
    }

    public void Unplug()
    {
        Process? socat;
        lock (_lock)
        {
            _plugged = false;
            socat = _socat;
            _call = "idle";
            try { Directory.Delete($"/sys/class/tty/{Path.GetFileName(_port)}", true); } catch (Exception) { }
        }
        // The port leaves the system's list first and the line dies a moment later, so a command
        // already in flight still gets its answer: on Linux, closing a serial port whose line has
        // died with a write pending never returns.
        try { File.Delete(_port); } catch (Exception) { }
        Thread.Sleep(500);
        try { socat?.Kill(); socat?.WaitForExit(2000); } catch (Exception) { }
    }

    /// <summary>One socat at a time links the pty to this process; it is started again if it ends.</summary>
    async Task RunSocatAsync()
    {
        while (true)
        {
            Process socat;
            lock (_lock)
            {
                if (!_plugged || _socat != null) return;
                var psi = new ProcessStartInfo("socat", new[] { $"PTY,link={_port},raw,echo=0", "STDIO" })
                { RedirectStandardInput = true, RedirectStandardOutput = true };
                _socat = socat = Process.Start(psi)!;
            }
            var stream = socat.StandardOutput.BaseStream;
            var buf = new byte[4096];
            int n;
            try
            {
                while ((n = await stream.ReadAsync(buf)) > 0)
                    lock (_lock) Receive(buf.AsSpan(0, n));
            }
            catch (Exception) { }
            socat.WaitForExit(2000);
            lock (_lock) _socat = null;
            await Task.Delay(100);
        }
    }

    void Write(string text)
    {
        if (_socat == null) return;
        try
        {
            var s = _socat.StandardInput.BaseStream;
            s.Write(Encoding.UTF8.GetBytes(text));
            s.Flush();
        }
        catch (Exception) { }
    }

    void Line(string line) { Console.Error.WriteLine("-> " + line); Write("\r\n" + line + "\r\n"); }
    void Ok() => Line("OK");
    void Error() => Line("ERROR");

    void Receive(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            // The LF of a CR LF command-line end belongs to the command, also before a data prompt.
            var lf = b == '\n' && _afterCr;
            _afterCr = b == '\r' && _input == Input.Command;
            if (lf) { if (_echo) Write("\n"); continue; }
            switch (_input)
            {
                case Input.Command:
                    if (_echo) Write(((char)b).ToString());
                    if (b == '\r')
                    {
                        var line = Encoding.UTF8.GetString(_buffer.ToArray()).Trim();
                        _buffer.Clear();
                        if (line.Length > 0)
                        {
                            try { Command(line); }
                            catch (Exception ex) { Console.Error.WriteLine("command failed: " + ex.Message); Error(); }
                        }
                    }
                    else _buffer.Add(b);
                    break;
                case Input.SmsData:
                    if (b == 0x1A) { _input = Input.Command; SmsData(Encoding.ASCII.GetString(_buffer.ToArray()).Trim()); _buffer.Clear(); }
                    else if (b == 0x1B) { _input = Input.Command; _buffer.Clear(); Ok(); }
                    else _buffer.Add(b);
                    break;
                case Input.FileData:
                    _buffer.Add(b);
                    if (_buffer.Count == _expected)
                    {
                        var old = _append ? _files[_filePath] : Array.Empty<byte>();
                        _files[_filePath] = old.Concat(_buffer).ToArray();
                        _buffer.Clear();
                        _input = Input.Command;
                        Ok();
                    }
                    break;
            }
        }
    }

    // ---- AT commands ---------------------------------------------------------------------------

    void Command(string cmd)
    {
        Console.Error.WriteLine("<- " + cmd);
        var u = cmd.ToUpperInvariant();
        string Arg(string prefix) => cmd[prefix.Length..].Trim();
        switch (u)
        {
            case "AT": Ok(); return;
            case "ATE0": _echo = false; Ok(); return;
            case "ATE1": _echo = true; Ok(); return;
            case "ATI": Line("SIM800 R14.18"); Ok(); return;
            case "AT+CGMM": Line(_model); Ok(); return;
            // The bit error rate is always 0 here, while a real module reports a measured or
            // unknown rate. The signal level changes only through the control connection's signal
            // command.
            case "AT+CSQ": Line($"+CSQ: {_rssi},0"); Ok(); return;
            // This always reports registration on the home network, whatever the control
            // connection does; a real module reports its actual registration.
            case "AT+CREG?": Line("+CREG: 0,1"); Ok(); return;
            case "AT+COPS?": Line($"+COPS: 0,0,\"{_operator}\""); Ok(); return;
            // The SIM always reports READY here, while a real module reports whether a PIN or PUK
            // is needed.
            case "AT+CPIN?": Line("+CPIN: READY"); Ok(); return;
            case "AT+CMTE?": Line($"+CMTE: 0,{_temperature.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}"); Ok(); return;
            case "AT+CMGF?": Line($"+CMGF: {_cmgf}"); Ok(); return;
            case "ATA":
                if (_call == "incoming") { _call = "active"; Ok(); } else Line("NO CARRIER");
                return;
            case "ATH":
                (_call, _playing) = ("idle", null); Ok(); return;
            case "AT+CREC=5": _playing = null; Ok(); return;
        }

        // Text mode is accepted and reported back. However, AT+CMGS, AT+CMGL and AT+CMGR below
        // match only in PDU mode (0), so in text mode they give ERROR, unlike a real module, which
        // serves them in text form.
        if (u.StartsWith("AT+CMGF=") && int.TryParse(Arg("AT+CMGF="), out var mode) && mode is 0 or 1) { _cmgf = mode; Ok(); }
        else if (u.StartsWith("AT+CLIP=")) { _clip = Arg("AT+CLIP=") == "1"; Ok(); }
        else if (u.StartsWith("AT+MORING=")) { _moring = Arg("AT+MORING=") == "1"; Ok(); }
        else if (u.StartsWith("AT+COLP=")) { _colp = Arg("AT+COLP=") == "1"; Ok(); }
        else if (u.StartsWith("AT+CNMI=")) { _cnmiMt = int.TryParse(Arg("AT+CNMI=").Split(',').ElementAtOrDefault(1), out var mt) ? mt : 0; Ok(); }
        else if (u.StartsWith("AT+CMIC=") && Arg("AT+CMIC=").Split(',') is [var ch, var lv] && int.TryParse(lv, out var level) && level is >= 0 and <= 15 && ch is "0" or "1")
        { _micLevel = level; Ok(); }
        else if (u.StartsWith("ATD") && u.EndsWith(';'))
        {
            if (_call != "idle") { Error(); return; }
            (_call, _callNumber) = ("dialing", cmd[3..^1]);
            Ok();
            // MO RING follows OK at once here, while a real module reports it only when the called
            // side starts ringing.
            if (_moring) Line("MO RING");
        }
        else if (u.StartsWith("AT+CMGS=") && _cmgf == 0 && int.TryParse(Arg("AT+CMGS="), out var length))
        {
            _expected = length;
            _input = Input.SmsData;
            Write("\r\n> ");
        }
        else if (u.StartsWith("AT+CMGL=") && _cmgf == 0 && int.TryParse(Arg("AT+CMGL="), out var stat))
        {
            foreach (var (index, msg) in _sim.ToList().Where(kv => stat == 4 || kv.Value.Stat == stat))
            {
                Line($"+CMGL: {index},{msg.Stat},,{msg.Pdu.Length / 2 - 1 - Convert.ToInt32(msg.Pdu[..2], 16)}");
                Line(msg.Pdu);
                if (msg.Stat == 0) _sim[index] = (1, msg.Pdu);
            }
            Ok();
        }
        else if (u.StartsWith("AT+CMGR=") && _cmgf == 0 && int.TryParse(Arg("AT+CMGR="), out var readIndex))
        {
            if (_sim.TryGetValue(readIndex, out var msg))
            {
                Line($"+CMGR: {msg.Stat},,{msg.Pdu.Length / 2 - 1 - Convert.ToInt32(msg.Pdu[..2], 16)}");
                Line(msg.Pdu);
                _sim[readIndex] = (1, msg.Pdu);
            }
            Ok();
        }
        else if (u.StartsWith("AT+CMGD=") && Arg("AT+CMGD=").Split(',') is var d && int.TryParse(d[0], out var delIndex))
        {
            // Only delete flag 4 clears everything. Flags 1 to 3, which on a real module delete
            // all read, sent or unsent messages, delete just the given index here.
            if (d.ElementAtOrDefault(1) == "4") _sim.Clear(); else _sim.Remove(delIndex);
            Ok();
        }
        else if (u.StartsWith("AT+FSCREATE="))
        {
            var path = Arg("AT+FSCREATE=");
            if (!InUserDir(path) || _files.ContainsKey(path)) Error();
            else { _files[path] = Array.Empty<byte>(); Ok(); }
        }
        else if (u.StartsWith("AT+FSWRITE=") && Arg("AT+FSWRITE=").Split(',') is [var file, var wmode, var size, _]
                 && _files.ContainsKey(file) && int.TryParse(size, out var count) && count is > 0 and <= 10240 && wmode is "0" or "1")
        {
            (_filePath, _append, _expected) = (file, wmode == "1", count);
            // The fourth argument, the time a real module waits for the data, is ignored. Input
            // stays in file-data mode until exactly the given byte count has arrived.
            _input = Input.FileData;
            Write("\r\n> ");
        }
        else if (u.StartsWith("AT+FSLS="))
        {
            if (!Arg("AT+FSLS=").Equals(UserDir, StringComparison.OrdinalIgnoreCase)) { Error(); return; }
            foreach (var f in _files.Keys.Order()) Line(f[UserDir.Length..]);
            Ok();
        }
        else if (u.StartsWith("AT+FSFLSIZE="))
        {
            if (_files.TryGetValue(Arg("AT+FSFLSIZE="), out var content)) { Line($"+FSFLSIZE: {content.Length}"); Ok(); } else Error();
        }
        else if (u.StartsWith("AT+FSDEL="))
        {
            if (_files.Remove(Arg("AT+FSDEL="))) Ok(); else Error();
        }
        else if (u.StartsWith("AT+CREC=4,") && Arg("AT+CREC=4,").Split(',')[0].Trim('"') is var play && _files.ContainsKey(play))
        {
            // No sound is played, and playback never ends by itself. The file name is only held as
            // playing until ATH, AT+CREC=5 or a hang-up.
            _playing = play;
            Ok();
        }
        else Error();
    }

    static bool InUserDir(string path) => path.StartsWith(UserDir) && path.Length > UserDir.Length && !path[UserDir.Length..].Contains('\\');

    /// <summary>An SMS-SUBMIT PDU after AT+CMGS: decoded, and joined with its other parts.</summary>
    void SmsData(string hex)
    {
        if (_rejectNextSms) { _rejectNextSms = false; Line("+CMS ERROR: 500"); return; }
        try
        {
            var pdu = Convert.FromHexString(hex);
            if (pdu.Length - 1 - pdu[0] != _expected) throw new FormatException("length");
            int p = pdu[0] + 1;
            var fo = pdu[p++];
            if ((fo & 3) != 1) throw new FormatException("not SMS-SUBMIT");
            p++; // message reference
            int digits = pdu[p++], type = pdu[p++];
            var number = ((type & 0x70) == 0x10 ? "+" : "") + SemiOctets(pdu.AsSpan(p, (digits + 1) / 2))[..digits];
            p += (digits + 1) / 2 + 1;
            var dcs = pdu[p++];
            p += ((fo >> 3) & 3) switch { 2 => 1, 0 => 0, _ => 7 };
            int udl = pdu[p++];
            var ud = pdu[p..];
            int headerLength = (fo & 0x40) != 0 ? ud[0] + 1 : 0;
            (int Ref, int Total, int Seq) concat = (0, 1, 1);
            for (int i = 1; i < headerLength; i += 2 + ud[i + 1])
            {
                if (ud[i] == 0) concat = (ud[i + 2], ud[i + 3], ud[i + 4]);
                if (ud[i] == 8) concat = (ud[i + 2] << 8 | ud[i + 3], ud[i + 4], ud[i + 5]);
            }
            // 8-bit data coding is refused with +CMS ERROR: 304, while a real module sends such a
            // PDU without decoding its text.
            var text = ((dcs >> 2) & 3) switch
            {
                0 => Unpack(ud, udl, (headerLength * 8 + 6) / 7),
                2 => Encoding.BigEndianUnicode.GetString(ud, headerLength, udl - headerLength),
                _ => throw new FormatException("8-bit data"),
            };
            var key = number + "/" + concat.Ref;
            if (!_partial.TryGetValue(key, out var parts)) _partial[key] = parts = new string?[concat.Total];
            parts[concat.Seq - 1] = text;
            if (parts.All(t => t != null))
            {
                _partial.Remove(key);
                _sent.Add(new { number, text = string.Concat(parts), parts = parts.Length });
            }
            Line($"+CMGS: {++_mr % 256}");
            Ok();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("bad PDU: " + ex.Message);
            Line("+CMS ERROR: 304");
        }
    }

    static string SemiOctets(ReadOnlySpan<byte> octets)
    {
        var sb = new StringBuilder();
        foreach (var b in octets) sb.Append((char)('0' + (b & 15))).Append((b >> 4) == 15 ? "" : ((char)('0' + (b >> 4))).ToString());
        return sb.ToString();
    }

    static string Unpack(byte[] data, int septets, int skip)
    {
        var sb = new StringBuilder();
        bool esc = false;
        for (int i = skip; i < septets; i++)
        {
            int bit = i * 7, v = data[bit / 8] >> (bit % 8);
            if (bit % 8 > 1) v |= data[bit / 8 + 1] << (8 - bit % 8);
            v &= 0x7F;
            if (esc) { var k = Gsm7Ext.IndexOf((char)v); sb.Append(k >= 0 && k % 2 == 0 ? Gsm7Ext[k + 1] : '?'); esc = false; }
            else if (v == 0x1B) esc = true;
            else sb.Append(Gsm7[v]);
        }
        return sb.ToString();
    }

    /// <summary>An SMS-DELIVER PDU as the network hands it to the SIM (GSM 7-bit for plain ASCII, else UCS2).</summary>
    static string Deliver(string number, string text)
    {
        bool ascii = text.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' || " !\"#%&'()*+,-./:;<=>?".Contains(c));
        if (text.Length > (ascii ? 160 : 70)) throw new ArgumentException("one part only");
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        var sb = new StringBuilder("0791893905005100").Append("04").Append(digits.Length.ToString("X2")).Append(number.StartsWith('+') ? "91" : "81");
        var padded = digits.Length % 2 == 1 ? digits + "F" : digits;
        for (int i = 0; i < padded.Length; i += 2) sb.Append(padded[i + 1]).Append(padded[i]);
        sb.Append("00").Append(ascii ? "00" : "08");
        var stamp = DateTime.Now.ToString("yyMMddHHmmss") + "00";
        for (int i = 0; i < stamp.Length; i += 2) sb.Append(stamp[i + 1]).Append(stamp[i]);
        if (ascii)
        {
            var packed = new byte[(text.Length * 7 + 7) / 8];
            for (int i = 0; i < text.Length; i++)
            {
                int bit = i * 7, v = text[i] << (bit % 8);
                packed[bit / 8] |= (byte)v;
                if (bit / 8 + 1 < packed.Length) packed[bit / 8 + 1] |= (byte)(v >> 8);
            }
            sb.Append(text.Length.ToString("X2")).Append(Convert.ToHexString(packed));
        }
        else
        {
            var ud = Encoding.BigEndianUnicode.GetBytes(text);
            sb.Append(ud.Length.ToString("X2")).Append(Convert.ToHexString(ud));
        }
        return sb.ToString();
    }

    // ---- the control connection (acts for the network) ----------------------------------------

    public async Task ServeControlAsync(TcpClient client)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        using var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            string reply;
            try { reply = Control(line.Trim()); }
            catch (Exception ex) { reply = "ERROR " + ex.Message; }
            await writer.WriteLineAsync(reply);
        }
    }

    string Control(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var verb = words.ElementAtOrDefault(0)?.ToLowerInvariant();
        if (verb == "unplug") { Unplug(); return "OK"; }
        if (verb == "plug") { Plug(); return "OK"; }
        lock (_lock)
        {
            Console.Error.WriteLine("control: " + line);
            switch (verb)
            {
                case "ring" when words.Length > 1:
                    if (_call != "idle") return "ERROR line busy";
                    (_call, _callNumber) = ("incoming", words[1]);
                    _ = Task.Run(RingAsync);
                    return "OK";
                case "answer":
                    if (_call != "dialing") return "ERROR no outgoing call";
                    _call = "active";
                    if (_moring) Line("MO CONNECTED");
                    if (_colp) Line($"+COLP: \"{_callNumber}\",129,\"\",0,\"\"");
                    return "OK";
                case "busy" or "noanswer":
                    if (_call != "dialing") return "ERROR no outgoing call";
                    _call = "idle";
                    Line(verb == "busy" ? "BUSY" : "NO ANSWER");
                    return "OK";
                case "hangup":
                    if (_call == "idle") return "ERROR no call";
                    (_call, _playing) = ("idle", null);
                    Line("NO CARRIER");
                    return "OK";
                case "sms" when words.Length > 2:
                    // Incoming messages take the lowest free index from 1 to 30, while a real
                    // SIM's capacity depends on the card.
                    var index = Enumerable.Range(1, 30).FirstOrDefault(i => !_sim.ContainsKey(i));
                    if (index == 0) return "ERROR SIM full";
                    // Each message is delivered as a single part with a fixed service-centre
                    // address and the local time. Deliver refuses text too long for one part, so
                    // no concatenated message ever arrives.
                    _sim[index] = (0, Deliver(words[1], words[2]));
                    if (_cnmiMt > 0) Line($"+CMTI: \"SM\",{index}");
                    return "OK " + index;
                case "reject-sms": _rejectNextSms = true; return "OK";
                case "signal" when words.Length > 1: _rssi = int.Parse(words[1]); return "OK";
                case "temp" when words.Length > 1: _temperature = double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture); return "OK";
                case "sent": return "OK " + JsonSerializer.Serialize(_sent);
                case "state":
                    return "OK " + JsonSerializer.Serialize(new
                    {
                        plugged = _plugged, call = _call, number = _callNumber, playing = _playing, mic = _micLevel, echo = _echo,
                        sim = _sim.Keys, files = _files.ToDictionary(f => f.Key, f => f.Value.Length),
                    });
                default:
                    return "ERROR commands: ring <number> | answer | busy | noanswer | hangup | sms <number> <text> | " +
                           "reject-sms | signal <rssi> | temp <celsius> | unplug | plug | sent | state";
            }
        }
    }

    async Task RingAsync()
    {
        while (true)
        {
            lock (_lock)
            {
                if (_call != "incoming") return;
                Line("RING");
                if (_clip) Line($"+CLIP: \"{_callNumber}\",{(_callNumber.StartsWith('+') ? 145 : 129)},\"\",0,\"\",0");
            }
            await Task.Delay(_ringMs);
        }
    }
}
