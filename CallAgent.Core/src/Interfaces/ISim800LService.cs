using CallAgent.Core.Models;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CallAgent.Core.Interfaces
{
    /// <summary>
    /// One modem driver that serves both the message and call contracts.
    /// </summary>
    public interface ISim800LService : ISmsService, ICallService
    {
        /// <summary>
        /// With no port given, the service picks the port itself; the result reports whether a
        /// module was initialized.
        /// </summary>
        Task<bool> InitializeAsync(string? specificPort = null);
        /// <summary>
        /// Overload that bounds the dial attempt by a timeout in milliseconds.
        /// </summary>
        Task DialAsync(string phoneNumber, int timeoutMilliseconds);
        Task<int> GetSignalStrengthAsync();
        Task<string> GetNetworkStatusAsync();
        Task<bool> CheckSimCardStatusAsync();
        Task<double> GetTemperatureAsync();
        /// <summary>
        /// Sends a raw command and returns the response lines.
        /// </summary>
        Task<List<string>> ExecuteRawCommandAsync(string command);

        /// <summary>
        /// Event that broadcasts raw serial data received from the module.
        /// </summary>
        event Action<string> OnRawDataReceived;

        /// <summary>
        /// Event that broadcasts connection status changes (Connected/Disconnected).
        /// </summary>
        event Action<bool> OnConnectionStatusChanged;

        /// <summary>
        /// Allows the ViewModel to log messages to the same textbox as the raw data.
        /// </summary>
        void LogToUI(string message);

        /// <summary>
        /// Gets whether the service is currently connected to a module.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets whether there is an active call.
        /// </summary>
        bool IsCallActive { get; }

        /// <summary>
        /// Gets the name of the currently connected COM port.
        /// </summary>
        string? ConnectedPort { get; }

        /// <summary>
        /// Gets the baud rate of the current connection.
        /// </summary>
        int ConnectedBaudRate { get; }

        /// <summary>
        /// Gets the detected model name (e.g., SIM800L, SIM900).
        /// </summary>
        string ModelName { get; }

        /// <summary>
        /// Raised when polled signal strength or module temperature changes.
        /// </summary>
        event Action<int> OnSignalStrengthChanged;
        event Action<double> OnTemperatureChanged;

        // AMR & Module Audio Operations
        Task<bool> UploadAmrFileAsync(string localPath, string remoteName);
        /// <summary>
        /// The default path is a location on the module's file system, not on the host.
        /// </summary>
        Task<List<string>> GetModuleFilesAsync(string path = @"C:\User\");
        Task<bool> PlayInternalAmrAsync(string fileName);
        Task<bool> StopInternalAmrAsync();
        /// <summary>
        /// Erases the module's file storage, so uploaded audio must be uploaded again afterwards.
        /// </summary>
        Task<bool> FormatModuleMemoryAsync();
        Task<bool> SetMicGainAsync(int gain);
    }
}
