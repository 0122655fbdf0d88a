using System.Collections.Generic;

namespace CallAgent.Core.Interfaces;

/// <summary>
/// Serial control of the GSM modem. Events can be raised off the UI thread, so handlers marshal to
/// the dispatcher.
/// </summary>
public interface ISim800LService
{
    Task<bool> ConnectAsync(string portName);
    Task DisconnectAsync();
    Task<bool> IdentifyDeviceAsync();
    Task<bool> VerifyDeviceIsSim800LAsync();
    bool IsConnected { get; }
    string? ModelName { get; }
    string? ManufacturerName { get; }
    string? PortName { get; }

    event Action<bool>? OnConnectionStatusChanged;
    /// <summary>
    /// Raised when a call's state changes, carrying the number and call details.
    /// </summary>
    event Action<string, bool, int, DateTime?>? OnCallStateChanged;
    event Action<string, string, DateTime>? OnSmsReceived;
    event Action<string>? OnError;
    event Action<string>? OnStatusChanged;
    event Action<List<string>>? OnModuleFilesListed;

    /// <summary>
    /// Sends a raw command and returns the reply text, waiting up to timeoutMs.
    /// </summary>
    Task<string> SendCommandAsync(string command, int timeoutMs = 2000, CancellationToken cancellationToken = default);

    Task<List<string>> GetModuleFilesAsync();
    Task<bool> MakeCallAsync(string phoneNumber);
    Task EndCallAsync();
    Task AnswerCallAsync();

    /// <summary>
    /// Plays a stored media file through the SIM800L loudspeaker.
    /// </summary>
    Task<bool> PlayModuleFileAsync(string fileName, int gain, CancellationToken cancellationToken = default);

    Task<bool> UploadAudioFileAsync(string localFilePath, string remoteFileName, CancellationToken cancellationToken = default);

    Task<bool> SendSmsAsync(string phoneNumber, string message);
}
