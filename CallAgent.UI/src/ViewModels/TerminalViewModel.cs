/*
 * Backs a raw AT-command terminal for the SIM800L modem. Typed commands go to
 * ExecuteRawCommandAsync, and every raw line the service reports is appended to a bounded output
 * string on the UI thread. Commands are refused while the modem job scheduler is busy or has calls
 * or SMS queued. Commands and echoed AT lines pass through a masking step that hides the argument
 * of PIN or password commands before they reach the log, history or screen, but the unmasked text
 * is what gets sent. The raw-data subscription made in the constructor is removed in Dispose.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CallAgent.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace CallAgent.UI.ViewModels
{
    public partial class TerminalViewModel : ObservableObject, IDisposable
    {
        private readonly ISim800LService _simService;
        private readonly ILogger<TerminalViewModel> _logger;
        private readonly CallAgent.UI.Services.IModemJobScheduler _modemJobScheduler;
        private const int MaxTerminalCharacters = 200_000;
        private const int MaxCommandHistory = 100;
        private bool _disposed;

        [ObservableProperty]
        private string _terminalOutput = string.Empty;

        [ObservableProperty]
        private string _commandInput = string.Empty;

        public ObservableCollection<string> CommandHistory { get; } = new();

        public TerminalViewModel(
            ISim800LService simService,
            CallAgent.UI.Services.IModemJobScheduler modemJobScheduler,
            ILogger<TerminalViewModel> logger)
        {
            _simService = simService;
            _modemJobScheduler = modemJobScheduler;
            _logger = logger;
            _logger.LogInformation("TerminalViewModel initialized");

            _simService.OnRawDataReceived += HandleRawDataReceived;
        }

        [RelayCommand]
        private async Task SendCommand()
        {
            if (string.IsNullOrWhiteSpace(CommandInput))
                return;

            var command = CommandInput.Trim();
            // A running job or any queued call or SMS blocks the command, so raw input cannot
            // interleave with scheduled modem work.
            if (_modemJobScheduler.IsBusy || _modemJobScheduler.PendingCallCount > 0 || _modemJobScheduler.PendingSmsCount > 0)
            {
                AppendToOutput("ERROR: هنگام اجرای عملیات تماس/پیامک، ترمینال موقتاً غیرفعال است.");
                return;
            }
            var commandForLog = MaskSensitiveCommand(command);
            _logger.LogInformation("Sending command to module: {Command}", commandForLog);

            CommandHistory.Add(commandForLog);
            // History keeps the newest 100 masked entries and drops the oldest first.
            while (CommandHistory.Count > MaxCommandHistory)
                CommandHistory.RemoveAt(0);
            AppendToOutput($"> {commandForLog}");
            
            try
            {
                await _simService.ExecuteRawCommandAsync(command);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing command: {Command}", commandForLog);
                AppendToOutput($"ERROR: {ex.Message}");
            }
            
            // The input is cleared after success or failure, but not when the command was refused
            // above.
            CommandInput = string.Empty;
        }

        [RelayCommand]
        private void ClearTerminal()
        {
            _logger.LogInformation("Clearing terminal output");
            TerminalOutput = string.Empty;
        }

        private void HandleRawDataReceived(string data)
        {
            if (_disposed)
                return;
            // Raw data can arrive off the UI thread. Invoke runs the append on the dispatcher
            // thread and waits for it, because TerminalOutput is bound to the view.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                AppendToOutput(MaskSensitiveTerminalLine(data));
            });
        }

        private void AppendToOutput(string text)
        {
            var sb = new StringBuilder(TerminalOutput);
            sb.AppendLine(text);
            // Only the newest 200,000 characters are kept: a 200,010-character buffer loses its
            // first 10.
            if (sb.Length > MaxTerminalCharacters)
                sb.Remove(0, sb.Length - MaxTerminalCharacters);
            TerminalOutput = sb.ToString();
        }

        private static string MaskSensitiveTerminalLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return line;
            var trimmed = line.Trim();
            // Only lines that start with AT, such as command echoes, are masked, and modem replies
            // pass through unchanged. Lines that reach the masking step come back trimmed.
            if (!trimmed.StartsWith("AT", StringComparison.OrdinalIgnoreCase))
                return line;
            return MaskSensitiveCommand(trimmed);
        }

        private static string MaskSensitiveCommand(string command)
        {
            var equalsIndex = command.IndexOf('=');
            // No '=', or one at index 0, means there is no argument to hide.
            if (equalsIndex <= 0)
                return command;

            var operation = command[..equalsIndex];
            // Only the part before '=' is tested, so "AT+CPIN=1234" becomes "AT+CPIN=****" while
            // "AT+CMGF=1" is returned as is.
            return operation.Contains("PIN", StringComparison.OrdinalIgnoreCase) ||
                   operation.Contains("PWD", StringComparison.OrdinalIgnoreCase) ||
                   operation.Contains("PASS", StringComparison.OrdinalIgnoreCase) ||
                   operation.Equals("AT+CLCK", StringComparison.OrdinalIgnoreCase) ||
                   operation.Equals("AT+CPWD", StringComparison.OrdinalIgnoreCase)
                ? $"{operation}=****"
                : command;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _simService.OnRawDataReceived -= HandleRawDataReceived;
            GC.SuppressFinalize(this);
        }
    }
}
