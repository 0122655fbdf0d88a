namespace CallAgent.UI.Messages
{
    /// <summary>
    /// پیام برای اطلاع ویوپدل‌ها از تغییرات در تنظیمات صدا
    /// </summary>
    public record AudioSettingsChangedMessage();
}
