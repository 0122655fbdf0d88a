/*
 * Loads call logs and SMS messages from the database service, keeps full copies in private lists,
 * and exposes phone-filtered copies as bindable collections. LoadLogsAsync fills the full lists
 * and then calls ApplyPhoneFilter, which the search-text change hook also calls. The shown
 * collections are therefore always rebuilt from the full lists, not from earlier filtered results.
 * ClearLogsAsync asks for confirmation and then deletes only the report kind named by
 * CurrentReportType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CallAgent.Core;
using CallAgent.Core.Models;
using CallAgent.Core.Interfaces;
using CallAgent.UI.Helpers;
using Microsoft.Extensions.Logging;

namespace CallAgent.UI.ViewModels;

/// <summary>
/// ViewModel for logs and reports
/// </summary>
public partial class ReportsViewModel : ObservableObject
{
    private readonly IDatabaseService _dbService;
    private readonly ILogger<ReportsViewModel> _logger;

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<CallLog> _callLogs = new();

    /// <summary>
    /// Unfiltered call logs in the order the service returns them; CallLogs is derived from this
    /// list.
    /// </summary>
    private List<CallLog> _allCallLogs = new();

    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<SmsMessage> _smsLogs = new();

    /// <summary>
    /// Unfiltered SMS messages, sorted newest first at load; SmsLogs is derived from this list.
    /// </summary>
    private List<SmsMessage> _allSmsLogs = new();

    [ObservableProperty]
    private string _phoneSearchText = string.Empty;

    [ObservableProperty]
    private bool _hasPhoneSearch;

    /// <summary>
    /// Any value other than "Call" makes ClearLogsAsync act on SMS.
    /// </summary>
    [ObservableProperty]
    private string _currentReportType = "Call";    // "Call" یا "SMS"

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Loading starts without being awaited, so the constructor returns before data arrives; load
    /// errors are logged inside LoadLogsAsync.
    /// </summary>
    public ReportsViewModel(IDatabaseService dbService, ILogger<ReportsViewModel> logger)
    {
        _dbService = dbService;
        _logger = logger;
        
        _logger.LogInformation("ReportsViewModel initialized");
        
        // Load logs immediately
        _ = LoadLogsAsync();
    }
    
    /// <summary>
    /// Refresh logs when view becomes visible
    /// </summary>
    public void Refresh()
    {
        _ = LoadLogsAsync();
    }
    
    [RelayCommand]
    public async Task LoadLogsAsync()
    {
        _logger.LogInformation("Loading logs from database...");
        
        // IsLoading stays true across both queries and is reset in finally even when a query
        // throws.
        IsLoading = true;
        try
        {
            var calls = await _dbService.GetCallLogsAsync();
            _allCallLogs = [.. calls];

            var sms = await _dbService.GetSmsMessagesAsync();
            _allSmsLogs = [.. sms.OrderByDescending(s => s.Timestamp)];
            // Filtering after both lists are replaced keeps an active search applied to the
            // freshly loaded data.
            ApplyPhoneFilter();
            
            _logger.LogInformation("Loaded {CallCount} call logs and {SmsCount} SMS logs; showing {FilteredCallCount} calls and {FilteredSmsCount} SMS records", 
                _allCallLogs.Count, _allSmsLogs.Count, CallLogs.Count, SmsLogs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading logs");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ClearPhoneSearch() => PhoneSearchText = string.Empty;

    partial void OnPhoneSearchTextChanged(string value)
    {
        // Whitespace-only text counts as no search, matching the check in ApplyPhoneFilter.
        HasPhoneSearch = !string.IsNullOrWhiteSpace(value);
        ApplyPhoneFilter();
    }

    private void ApplyPhoneFilter()
    {
        IEnumerable<CallLog> callQuery = _allCallLogs;
        IEnumerable<SmsMessage> smsQuery = _allSmsLogs;

        if (!string.IsNullOrWhiteSpace(PhoneSearchText))
        {
            callQuery = callQuery.Where(log => PhoneHelper.MatchesPhoneSearch(log.PhoneNumber, PhoneSearchText));
            // A message is matched on PhoneNumber, or on Sender when PhoneNumber is blank.
            smsQuery = smsQuery.Where(message =>
                PhoneHelper.MatchesPhoneSearch(string.IsNullOrWhiteSpace(message.PhoneNumber)
                    ? message.Sender
                    : message.PhoneNumber, PhoneSearchText));
        }

        // New collection instances replace the old ones, so bound views get a property change
        // rather than per-item updates.
        CallLogs = new System.Collections.ObjectModel.ObservableCollection<CallLog>(callQuery);
        SmsLogs = new System.Collections.ObjectModel.ObservableCollection<SmsMessage>(smsQuery);
    }
    
    [RelayCommand]
    public async Task ClearLogsAsync()
    {
        var isCallReport = CurrentReportType == "Call";
        // An empty list for the selected report returns before any dialog is shown.
        if (isCallReport && _allCallLogs.Count == 0)
            return;
        if (!isCallReport && _allSmsLogs.Count == 0)
            return;

        var reportName = isCallReport ? "تمام تاریخچه تماس‌ها" : "تمام تاریخچه پیامک‌ها";
        var confirmed = await DialogHelper.ShowConfirm(
            $"آیا از حذف {reportName} اطمینان دارید؟ این عملیات غیرقابل بازگشت است.",
            "MainDialogHost",
            "تأیید حذف",
            "حذف",
            destructive: true
        );

        if (!confirmed)
            return;

        try
        {
            if (isCallReport)
            {
                _logger.LogWarning("Clearing all call logs after user confirmation");
                // The local list is cleared only after the database call succeeds; if it throws,
                // both lists stay as they were.
                await _dbService.ClearCallLogsAsync();
                _allCallLogs.Clear();
                ApplyPhoneFilter();
            }
            else
            {
                _logger.LogWarning("Clearing all SMS logs after user confirmation");
                await _dbService.ClearSmsMessagesAsync();
                _allSmsLogs.Clear();
                ApplyPhoneFilter();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing {ReportType} logs", isCallReport ? "call" : "SMS");
        }
    }
}
