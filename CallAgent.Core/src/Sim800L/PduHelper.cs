/*
 * Turns text into modem-ready SMS-SUBMIT hex PDUs and reads received SMS-DELIVER PDUs.
 * CreateSubmitPdus runs Split, which asks ToGsm7 whether the whole text fits the 7-bit alphabet,
 * then encodes the address and builds one PDU per part, packing septets for GSM 7-bit or copying
 * UCS2 bytes. GetSegmentCount uses the same Split, so its count matches the PDUs actually built.
 * DecodeDeliver walks the bytes with one cursor, reading address, time stamp and user data in
 * field order. The only shared state is the concatenation reference counter.
 */
using System.Globalization;
using System.Text;

namespace CallAgent.Core.Sim800L;

/// <summary>
/// SMS PDU encoding (SMS-SUBMIT) and decoding (SMS-DELIVER) per 3GPP TS 23.040 / 23.038: the GSM
/// 7-bit default alphabet when every character is in it, else UCS2; long texts become
/// concatenated parts with a user data header.
/// </summary>
public static class PduHelper
{
    /// <summary>A concatenated SMS numbers its parts in one octet.</summary>
    public const int MaxSegments = 255;

    /// <summary>
    /// A character's index in this string is its septet value, which ToGsm7 emits and DecodeGsm7
    /// indexes back into, so its order must not change.
    /// </summary>
    private const string Gsm7Basic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
    // Extension table characters, reached through the escape septet 0x1B.
    private const string Gsm7ExtChars = "\f^{}\\[~]|€";
    /// <summary>
    /// Pairs by position with Gsm7ExtChars; the two lists must keep the same length and order.
    /// </summary>
    private static readonly byte[] Gsm7ExtCodes = { 0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65 };
    private static int _reference;

    /// <summary>
    /// Number of SMS parts the text needs; throws when it needs more than a concatenated SMS allows.
    /// </summary>
    public static int GetSegmentCount(string text) => Split(text, out _).Count;

    /// <summary>
    /// The SMS-SUBMIT PDUs (hex, with a leading 00 for the default SMSC) that send the text to the
    /// number.
    /// </summary>
    public static List<string> CreateSubmitPdus(string phoneNumber, string text)
    {
        var parts = Split(text, out var gsm7);
        var address = EncodeAddress(phoneNumber);
        // The increment is atomic, and the byte cast wraps it, so 256 becomes 0; every part of one
        // text shares this reference.
        var reference = (byte)Interlocked.Increment(ref _reference);
        var pdus = new List<string>();
        for (int i = 0; i < parts.Count; i++)
        {
            // Concatenation header: length 5, element 0 (8-bit reference) of length 3, then
            // reference, part total and 1-based part number.
            byte[]? udh = parts.Count > 1 ? new byte[] { 5, 0, 3, reference, (byte)parts.Count, (byte)(i + 1) } : null;
            var sb = new StringBuilder("00");
            // First octet 01 is SMS-SUBMIT and 41 adds the header-present bit; then message
            // reference 00, address, protocol 00, and coding 00 (GSM 7-bit) or 08 (UCS2).
            sb.Append(udh == null ? "01" : "41").Append("00").Append(address).Append("00").Append(gsm7 ? "00" : "08");
            if (gsm7)
            {
                // The header fills 7 septets (48 bits and one fill bit) ahead of the text.
                var headerSeptets = udh == null ? 0 : 7;
                var septets = new byte[headerSeptets + parts[i].Length];
                Array.Copy(parts[i], 0, septets, headerSeptets, parts[i].Length);
                var packed = PackSeptets(septets);
                udh?.CopyTo(packed, 0);
                // Length here counts septets, header included: a full part is 7 + 153 = 160.
                sb.Append(septets.Length.ToString("X2")).Append(Convert.ToHexString(packed));
            }
            else
            {
                // For UCS2 the length counts octets: 6 header bytes plus 67 characters of 2 bytes
                // give 140.
                var ud = (udh ?? Array.Empty<byte>()).Concat(parts[i]).ToArray();
                sb.Append(ud.Length.ToString("X2")).Append(Convert.ToHexString(ud));
            }
            pdus.Add(sb.ToString());
        }
        return pdus;
    }

    /// <summary>
    /// Reads an SMS-DELIVER PDU (as listed by AT+CMGL/AT+CMGR in PDU mode) into sender, text and
    /// the service centre time stamp. A part of a concatenated message gives that part's text.
    /// </summary>
    public static (string Sender, string Text, DateTime Timestamp) DecodeDeliver(string pduHex)
    {
        var pdu = Convert.FromHexString(pduHex.Trim());
        // The first octet gives the service centre info length, so that many bytes plus the length
        // octet itself are skipped.
        int p = pdu[0] + 1;
        var firstOctet = pdu[p++];
        var hasUdh = (firstOctet & 0x40) != 0;
        int addressDigits = pdu[p++];
        var type = pdu[p++];
        // Address length counts digits, so 11 digits take 6 octets.
        var addressOctets = (addressDigits + 1) / 2;
        string sender;
        if ((type & 0x70) == 0x50)
        {
            // An alphanumeric sender packs septets into the semi-octet length: 14 semi-octets are
            // 56 bits, giving 8 characters.
            sender = DecodeGsm7(pdu.AsSpan(p, addressOctets).ToArray(), addressDigits * 4 / 7, 0);
        }
        else
        {
            sender = DecodeSemiOctets(pdu.AsSpan(p, addressOctets)).Substring(0, addressDigits);
            if ((type & 0x70) == 0x10) sender = "+" + sender;
        }
        p += addressOctets;
        p++; // PID
        var dcs = pdu[p++];
        var stamp = DecodeSemiOctets(pdu.AsSpan(p, 6));
        // Six octets give yyMMddHHmmss; the seventh, the time zone, is skipped. On a parse failure
        // timestamp stays DateTime.MinValue.
        p += 7;
        DateTime.TryParseExact(stamp, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp);
        int udl = pdu[p++];
        var ud = pdu.AsSpan(p).ToArray();
        // The header length octet does not count itself, hence the + 1.
        var headerOctets = hasUdh ? ud[0] + 1 : 0;
        // Coding group 00xx reads the alphabet from bits 2 and 3; group 1111 reads bit 2 only; any
        // other group falls back to 0. For example, 0x08 gives 2, UCS2.
        var alphabet = (dcs & 0xC0) == 0 ? (dcs >> 2) & 3 : (dcs & 0xF0) == 0xF0 ? (dcs >> 2) & 1 : 0;
        string text = alphabet switch
        {
            0 => DecodeGsm7(ud, udl, (headerOctets * 8 + 6) / 7),
            2 => Encoding.BigEndianUnicode.GetString(ud, headerOctets, udl - headerOctets),
            _ => Encoding.Latin1.GetString(ud, headerOctets, udl - headerOctets),
        };
        return (sender, text, timestamp);
    }

    /// <summary>
    /// Cuts the text into parts of septets (GSM 7-bit) or UCS2 bytes. An escape pair or a UTF-16
    /// surrogate pair is never cut.
    /// </summary>
    private static List<byte[]> Split(string text, out bool gsm7)
    {
        ArgumentNullException.ThrowIfNull(text);
        var septets = ToGsm7(text);
        gsm7 = septets != null;
        var parts = new List<byte[]>();
        if (septets != null)
        {
            // Escape pairs count as two septets toward the 160 limit.
            if (septets.Count <= 160)
            {
                parts.Add(septets.ToArray());
            }
            else
            {
                for (int i = 0; i < septets.Count;)
                {
                    var len = Math.Min(153, septets.Count - i);
                    // A cut that would leave an escape septet last in a part moves back one, so
                    // 153 becomes 152 and the pair stays together; 200 plain septets become 153 +
                    // 47.
                    if (len == 153 && septets[i + len - 1] == 0x1B) len--;
                    parts.Add(septets.GetRange(i, len).ToArray());
                    i += len;
                }
            }
        }
        else if (text.Length <= 70)
        {
            parts.Add(Encoding.BigEndianUnicode.GetBytes(text));
        }
        else
        {
            for (int i = 0; i < text.Length;)
            {
                var len = Math.Min(67, text.Length - i);
                // 67 characters per part leave room for the 6-byte header; a high surrogate at the
                // cut moves to the next part.
                if (len == 67 && char.IsHighSurrogate(text[i + len - 1])) len--;
                parts.Add(Encoding.BigEndianUnicode.GetBytes(text.Substring(i, len)));
                i += len;
            }
        }

        if (parts.Count > MaxSegments)
        {
            throw new ArgumentException($"The text needs {parts.Count} SMS parts; at most {MaxSegments} can be sent.", nameof(text));
        }
        return parts;
    }

    private static List<byte>? ToGsm7(string text)
    {
        var septets = new List<byte>(text.Length);
        foreach (var c in text)
        {
            // The escape character itself is kept out, so text containing it never yields a bare
            // escape septet.
            var basic = c == '\u001b' ? -1 : Gsm7Basic.IndexOf(c);
            if (basic >= 0)
            {
                septets.Add((byte)basic);
                continue;
            }
            var ext = Gsm7ExtChars.IndexOf(c);
            // One character outside both tables sends the whole text as UCS2.
            if (ext < 0) return null;
            septets.Add(0x1B);
            septets.Add(Gsm7ExtCodes[ext]);
        }
        return septets;
    }

    private static byte[] PackSeptets(byte[] septets)
    {
        // Rounds up to whole bytes: 160 septets need 140 bytes.
        var packed = new byte[(septets.Length * 7 + 7) / 8];
        for (int i = 0; i < septets.Length; i++)
        {
            int bit = i * 7;
            // A septet at bit offset 2 or more spills its high bits into the next byte, written
            // only when that byte exists.
            int value = septets[i] << (bit % 8);
            packed[bit / 8] |= (byte)value;
            if (bit / 8 + 1 < packed.Length) packed[bit / 8 + 1] |= (byte)(value >> 8);
        }
        return packed;
    }

    private static string DecodeGsm7(byte[] data, int septetCount, int skipSeptets)
    {
        var sb = new StringBuilder();
        var escape = false;
        for (int i = skipSeptets; i < septetCount; i++)
        {
            int bit = i * 7;
            int value = data[bit / 8] >> (bit % 8);
            // Only offsets above 1 cross a byte edge, since offsets 0 and 1 leave at least 7 bits
            // in the current byte.
            if (bit % 8 > 1 && bit / 8 + 1 < data.Length) value |= data[bit / 8 + 1] << (8 - bit % 8);
            value &= 0x7F;
            if (escape)
            {
                var ext = Array.IndexOf(Gsm7ExtCodes, (byte)value);
                // An unknown extension code becomes a space.
                sb.Append(ext >= 0 ? Gsm7ExtChars[ext] : ' ');
                escape = false;
            }
            else if (value == 0x1B)
            {
                escape = true;
            }
            else
            {
                sb.Append(Gsm7Basic[value]);
            }
        }
        return sb.ToString();
    }

    private static string EncodeAddress(string phoneNumber)
    {
        var digits = new string(phoneNumber.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0)
        {
            throw new ArgumentException("The destination number has no digits.", nameof(phoneNumber));
        }
        // Only a leading '+' marks the number international; other non-digits are dropped.
        var international = phoneNumber.TrimStart().StartsWith('+');
        var padded = digits.Length % 2 == 1 ? digits + "F" : digits;
        var sb = new StringBuilder(digits.Length.ToString("X2")).Append(international ? "91" : "81");
        for (int i = 0; i < padded.Length; i += 2)
        {
            // Each digit pair is written swapped, so 989123 becomes 891932 and 123 becomes 21F3.
            sb.Append(padded[i + 1]).Append(padded[i]);
        }
        return sb.ToString();
    }

    private static string DecodeSemiOctets(ReadOnlySpan<byte> octets)
    {
        var sb = new StringBuilder();
        foreach (var b in octets)
        {
            // Nibbles above 9, such as the F filler, become '\0' and are removed below.
            sb.Append((b & 0x0F) < 10 ? (char)('0' + (b & 0x0F)) : '\0');
            sb.Append((b >> 4) < 10 ? (char)('0' + (b >> 4)) : '\0');
        }
        return sb.ToString().Replace("\0", string.Empty);
    }
}
