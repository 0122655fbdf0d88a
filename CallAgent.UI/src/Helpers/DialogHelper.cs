using System.Threading.Tasks;
using System.Windows;
using CallAgent.UI.Views;
using CallAgent.UI.Views.Dialogs;
using MaterialDesignThemes.Wpf;

namespace CallAgent.UI.Helpers;

/// <summary>
/// ابزار کمکی برای نمایش دیالوگ‌های تایید و پیغام در سیستم
/// </summary>
public static class DialogHelper
{
    /// <summary>
    /// نمایش دیالوگ تأیید تعاملی (بله/خیر)
    /// </summary>
    /// <param name="message">پیغام نمایش داده شده در مودال</param>
    /// <param name="identifier">شناسه‌ای که دیالوگ در یک محل موردنظر باز شود (مثلاً Window1 یا Window2)</param>
    /// <param name="title">عنوان مودال</param>
    /// <param name="confirmText">متن دکمه تأیید</param>
    /// <param name="destructive">آیا عملیات حذف یا غیرقابل بازگشت است؟</param>
    /// <returns>True در صورت زدن دکمه تأیید، False در صورت انصراف</returns>
    public static async Task<bool> ShowConfirm(
        string message, 
        string identifier = "MainDialogHost",
        string title = "تأیید حذف",
        string confirmText = "حذف",
        bool destructive = true)
    {
        // By default the dialog is set up as a destructive delete confirmation; callers override
        // the title, button text and flag for other cases.
        var dialog = new ConfirmDeleteDialog(message, title, confirmText, destructive);
        var result = await DialogHost.Show(dialog, identifier);
        // Closing the dialog without a boolean result, for example by dismissing it, counts as
        // cancel and returns false.
        return result is bool b && b;
    }

    /// <summary>
    /// نمایش پیغام ساده با دکمه «متوجه شدم»
    /// </summary>
    /// <param name="message">پیغام نمایش داده شده در مودال</param>
    /// <param name="identifier">شناسه‌ای که دیالوگ در یک محل موردنظر باز شود (مثلاً Window1 یا Window2)</param>
    public static async Task ShowMessage(string message, string identifier = "MainDialogHost")
    {
        var dialog = new MessageDialog();
        // The text is placed only if the dialog contains a TextBlock named MessageText; otherwise
        // the dialog opens without the message.
        if (dialog.FindName("MessageText") is System.Windows.Controls.TextBlock tb)
            tb.Text = message;
        // Completes only when the dialog closes, so awaiting this blocks the caller until the user
        // dismisses it.
        await DialogHost.Show(dialog, identifier);
    }
}
