namespace CallAgent.UI.Messages
{
    /// <summary>
    /// پیام برای اطلاع ویومدل‌ها از تغییرات در تنظیمات صدا
    /// </summary>
    public record AudioSettingsChangedMessage();
}
