/*
 * Keeps an in-memory list of every stored contact and shows a search-filtered copy of it in a
 * bound collection, while adding, importing, deleting and selecting contacts through the database
 * service. Each change is written to the database first, then applied to the full list, after
 * which FilterContacts rebuilds the visible collection and a WeakReferenceMessenger message tells
 * other listeners about the added or deleted contact. Phone numbers are normalized and checked for
 * dialability and duplicates before any save. The call and message commands fill in the target
 * view model and then switch tabs through the main view model.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CallAgent.Core.Interfaces;
using CallAgent.UI.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CallAgent.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using Microsoft.Win32;

namespace CallAgent.UI.ViewModels;

public partial class ContactsViewModel : ObservableObject
{
    private readonly NotificationService _notificationService;
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<ContactsViewModel> _logger;
    /// <summary>
    /// Resolves the main, SMS and call view models when a navigation command runs, not at
    /// construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;


    /// <summary>
    /// The visible, filtered collection; it holds the same Contact instances as _allContacts, so
    /// IsSelected flags survive refiltering.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Contact> _contacts = new();

    [ObservableProperty]
    private Contact? _selectedContact;

    /// <summary>
    /// The full set of loaded contacts and the source for every filter pass; new contacts go to the
    /// front.
    /// </summary>
    private List<Contact> _allContacts = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Changes only the contacts that pass the current filter; hidden contacts keep their flags.
    /// </summary>
    [RelayCommand]
    private void ToggleSelectAll(bool isSelected)
    {
        foreach (var contact in Contacts)
        {
            contact.IsSelected = isSelected;
        }

        UpdateSelectionState();
    }

    [RelayCommand]
    private void UpdateSelectionState()
    {
        IsAnySelected = Contacts.Any(c => c.IsSelected);
        // The Count check is needed because All returns true on an empty collection, which would
        // otherwise tick "select all" when nothing is shown.
        IsAllSelected = Contacts.Count > 0 && Contacts.All(c => c.IsSelected);
    }

    [RelayCommand]
    private async Task DeleteSelectedContacts()
    {
        // Only visible contacts are candidates, so a selected contact hidden by the search is not
        // deleted.
        var selectedContacts = Contacts.Where(c => c.IsSelected).ToList();
        if (!selectedContacts.Any()) return;

        // Cancelling the confirmation leaves everything untouched.
        if (!await Helpers.DialogHelper.ShowConfirm($"آیا از حذف {selectedContacts.Count} مخاطب انتخاب شده اطمینان دارید؟"))
            return;

        _logger.LogInformation("Deleting {Count} selected contacts", selectedContacts.Count);
        try
        {
            // Each contact is removed from memory and announced only after its database delete
            // succeeds; if one fails, the earlier ones stay deleted and the view is refreshed in the
            // catch block.
            foreach (var contact in selectedContacts)
            {
                await _databaseService.DeleteContactAsync(contact);
                _allContacts.Remove(contact);
                WeakReferenceMessenger.Default.Send(new ContactDeletedMessage(contact));
            }
            FilterContacts();
            // The deleted items were the selected ones, so no selection is left.
            IsAnySelected = false;
            IsAllSelected = false;
            _notificationService.AddNotification("حذف شد", $"{selectedContacts.Count} مخاطب با موفقیت حذف شدند.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting selected contacts");
            FilterContacts();
            _notificationService.AddNotification("خطا", "خطا در حذف گروهی مخاطبین", NotificationType.Error);
        }
    }

    /// <summary>
    /// Every keystroke in the search box reruns the filter over the full list.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        FilterContacts();
    }

    private void FilterContacts()
    {
        // Empty or whitespace-only search text shows every contact in _allContacts order.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Contacts.Clear();
                foreach (var contact in _allContacts)
                {
                    Contacts.Add(contact);
                }
            });
            return;
        }

        // Names match case-insensitively, but phone numbers use a plain Contains, so the search
        // text must appear in the stored normalized form; for example "0912" finds "09121234567".
        var filtered = _allContacts.Where(c => 
            (c.Name != null && c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)) || 
            (c.PhoneNumber != null && c.PhoneNumber.Contains(SearchText)))
            .ToList();

        // The bound collection is cleared and refilled through the application dispatcher so its
        // change notifications are raised on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Contacts.Clear();
            foreach (var contact in filtered)
            {
                Contacts.Add(contact);
            }
        });
    }

    [ObservableProperty]
    private bool _isAnySelected;

    [ObservableProperty]
    private bool _isAllSelected;


    public ContactsViewModel(
        NotificationService notificationService,
        IDatabaseService databaseService,
        ILogger<ContactsViewModel> logger,
        IServiceProvider serviceProvider)
    {
        _notificationService = notificationService;
        _databaseService = databaseService;
        _logger = logger;
        _serviceProvider = serviceProvider;
        _logger.LogInformation("ContactsViewModel initialized");

        // Starts the load and returns before it finishes, so the lists start empty; load errors
        // are logged and reported inside LoadContactsAsync.
        LoadContactsAsync();
    }

    private async Task LoadContactsAsync()
    {
        try
        {
            _logger.LogInformation("Loading contacts from database...");
            var contacts = await _databaseService.GetContactsAsync();
            // Replaces the whole list, so anything added before the load completes is dropped from
            // memory.
            _allContacts = contacts.ToList();

            _logger.LogInformation("Loaded {Count} contacts", _allContacts.Count);
            FilterContacts();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading contacts from database");
            _notificationService.AddNotification("خطا", "خطا در بارگذاری مخاطبین از دیتابیس", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task ImportFromExcel()
    {
        // Stops a second import from starting while one is still running; IsImporting is reset in
        // the finally block.
        if (IsImporting) return;
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls",
            Title = "انتخاب فایل اکسل مخاطبین"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            IsImporting = true;
            try
            {
                string filePath = openFileDialog.FileName;
                _logger.LogInformation("Importing contacts from Excel file {FileName}", Path.GetFileName(filePath));
                
                // Fetch all rows as dictionaries without treating the first row as headers
                var rows = (await MiniExcel.QueryAsync(filePath, useHeaderRow: false, excelType: ExcelType.UNKNOWN, startCell: "A1"))
                    .Cast<IDictionary<string, object>>()
                    .ToList();

                // One row or fewer means the file holds at most the header row, so there is
                // nothing to import.
                if (rows.Count <= 1)
                {
                    _logger.LogWarning("Excel file {FileName} is empty or has an invalid format", Path.GetFileName(filePath));
                    _notificationService.AddNotification("خطا", "فایل اکسل خالی است یا فرمت اشتباهی دارد.", NotificationType.Error);
                    return;
                }

                int importedCount = 0;
                var newContacts = new List<Contact>();
                // Seeded with the normalized numbers already stored, so the Add call below rejects
                // both numbers already saved and numbers repeated earlier in the same file.
                var existingNumbers = new HashSet<string>(_allContacts.Select(c => Core.PhoneHelper.NormalizePhoneNumber(c.PhoneNumber)), StringComparer.Ordinal);

                // Skip the first row (headers) and process the rest as data
                foreach (var row in rows.Skip(1))
                {
                    if (row == null) continue;
                    // The first two cell values of the row are read as name and phone; rows with
                    // fewer values are skipped.
                    var values = row.Values.ToList();
                    if (values.Count >= 2)
                    {
                        string? name = values[0]?.ToString()?.Trim();
                        string? phone = values[1]?.ToString()?.Trim();

                        if (!string.IsNullOrWhiteSpace(phone))
                        {
                            var normalizedPhone = Core.PhoneHelper.NormalizePhoneNumber(phone);
                            // Rows whose number is not dialable after normalization are skipped
                            // without a message and are not counted.
                            if (!Core.PhoneHelper.IsDialablePhoneNumber(normalizedPhone)) continue;
                            if (!existingNumbers.Add(normalizedPhone)) continue;

                            // A blank name gets a fixed placeholder, and names longer than 100
                            // characters keep only their first 100.
                            var safeName = string.IsNullOrWhiteSpace(name) ? "بدون نام" : name.Trim();
                            if (safeName.Length > 100) safeName = safeName.Substring(0, 100);
                            var contact = new Contact
                            {
                                Name = safeName,
                                PhoneNumber = normalizedPhone
                            };
                            
                            newContacts.Add(contact);
                            importedCount++;
                        }
                    }
                }

                // Insert new contacts into database
                if (newContacts.Any())
                {
                    // Contacts are saved one at a time and each saved one joins _allContacts at
                    // once; if a save throws, the ones already saved are known, so importing the
                    // file again skips them, while the view is left unchanged until the next load.
                    // New contacts go to the front of the list, matching the single add path, so
                    // imported rows appear at the top.
                    int savedCount = 0;
                    foreach (var contact in newContacts)
                    {
                        await _databaseService.AddContactAsync(contact);
                        // The rising index keeps file order at the front: with existing [X, Y] and
                        // new [A, B], A goes to 0 and B to 1, giving [A, B, X, Y].
                        _allContacts.Insert(savedCount++, contact);
                    }
                    
                    // Refreshes the view and announces each new contact only after every save has
                    // finished.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        FilterContacts();
                        foreach (var contact in newContacts)
                        {
                            WeakReferenceMessenger.Default.Send(new ContactAddedMessage(contact));
                        }
                    });
                }

                _logger.LogInformation("Successfully imported {Count} contacts from Excel", importedCount);
                // Reached only when all saves completed; importedCount is the number of accepted
                // rows, not the number of data rows in the file.
                _notificationService.AddNotification("موفقیت", $"{importedCount} مخاطب با موفقیت وارد شدند.", NotificationType.Success);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing contacts from Excel");
                _notificationService.AddNotification("خطا در وارد کردن", "فایل اکسل قابل خواندن یا پردازش نبود.", NotificationType.Error);
            }
            finally
            {
                IsImporting = false;
            }
        }
    }

    [RelayCommand]
    private void SendMessage(Contact contact)
    {
        // The number is masked before logging.
        _logger.LogInformation("Navigating to SMS for contact: {PhoneNumber}", Core.PhoneHelper.MaskForLog(contact.PhoneNumber));
        var mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
        var smsViewModel = _serviceProvider.GetRequiredService<SmsViewModel>();

        // The SMS view model is given the number before navigation, so it is in place when the tab
        // opens.
        smsViewModel.SearchText = contact.PhoneNumber;
        mainViewModel.NavigateToSmsCommand.Execute(null);
    }

    [RelayCommand]
    private void CallContact(Contact contact)
    {
        _logger.LogInformation("Navigating to Call for contact: {PhoneNumber}", Core.PhoneHelper.MaskForLog(contact.PhoneNumber));
        var mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
        var callViewModel = _serviceProvider.GetRequiredService<CallViewModel>();

        // Set the phone number to be dialed in the Call tab
        callViewModel.DialNumber = contact.PhoneNumber;

        // Switch to the Call tab
        mainViewModel.NavigateToCallCommand.Execute(null);
    }

    [ObservableProperty]
    private string _newContactName = string.Empty;

    [ObservableProperty]
    private string _newContactPhone = string.Empty;

    [ObservableProperty]
    private bool _isImporting;

    [RelayCommand]
    private async Task AddContact()
    {
        // Both the name and the phone must be filled; otherwise the command does nothing and shows
        // no message.
        if (string.IsNullOrWhiteSpace(NewContactName) || string.IsNullOrWhiteSpace(NewContactPhone))
            return;

        var normalizedPhone = Core.PhoneHelper.NormalizePhoneNumber(NewContactPhone);
        if (!Core.PhoneHelper.IsDialablePhoneNumber(normalizedPhone))
        {
            _notificationService.AddNotification("خطا", "شماره تلفن معتبر نیست.", NotificationType.Warning);
            return;
        }

        // Checks against every stored contact, not only the filtered ones, so a duplicate hidden
        // by the search is still caught.
        if (_allContacts.Any(c => Core.PhoneHelper.IsSamePhoneNumber(c.PhoneNumber, normalizedPhone)))
        {
            _notificationService.AddNotification("تکراری", "مخاطبی با این شماره از قبل وجود دارد.", NotificationType.Warning);
            return;
        }

        _logger.LogInformation("Adding new contact: {Name} ({PhoneNumber})", "(redacted)", Core.PhoneHelper.MaskForLog(normalizedPhone));

        var safeName = NewContactName.Trim();
        // Names are capped at 100 characters, the same limit the Excel import uses.
        if (safeName.Length > 100) safeName = safeName.Substring(0, 100);
        var newContact = new Contact
        {
            Name = safeName,
            PhoneNumber = normalizedPhone
        };

        try
        {
            await _databaseService.AddContactAsync(newContact);
            // Index 0 puts the new contact at the top of the list, ahead of contacts added
            // earlier.
            _allContacts.Insert(0, newContact);
            FilterContacts();
            
            WeakReferenceMessenger.Default.Send(new ContactAddedMessage(newContact));

            // The input fields are cleared only after a successful save, so a failed save leaves
            // them filled for another try.
            NewContactName = string.Empty;
            NewContactPhone = string.Empty;
            _notificationService.AddNotification("موفقیت", "مخاطب با موفقیت ذخیره شد.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding new contact");
            _notificationService.AddNotification("خطا", "خطا در ذخیره مخاطب", NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteContact(Contact contact)
    {
        // A null parameter makes the command do nothing.
        if (contact != null)
        {
            if (!await Helpers.DialogHelper.ShowConfirm($"آیا از حذف مخاطب «{contact.Name}» اطمینان دارید؟"))
                return;

            _logger.LogInformation("Deleting contact: {Name} ({PhoneNumber})", "(redacted)", Core.PhoneHelper.MaskForLog(contact.PhoneNumber));
            try
            {
                await _databaseService.DeleteContactAsync(contact);
                // The in-memory removal waits for the database delete, so a failed delete leaves
                // the contact listed.
                _allContacts.Remove(contact);
                FilterContacts();
                
                WeakReferenceMessenger.Default.Send(new ContactDeletedMessage(contact));

                _notificationService.AddNotification("حذف شد", "مخاطب با موفقیت حذف شد.", NotificationType.Success);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting contact");
                _notificationService.AddNotification("خطا", "خطا در حذف مخاطب", NotificationType.Error);
            }
        }
    }
}
