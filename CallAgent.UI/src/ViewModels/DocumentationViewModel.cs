/*
 * Supplies the help page with read-only text: product name and version, the local API's base URL,
 * token and running state, and ready-to-paste request samples. Each value is computed on every
 * read from the two injected services, and two commands copy the token or base URL to the
 * clipboard.
 */
using System.Reflection;
using CallAgent.Core;
using CallAgent.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CallAgent.UI.ViewModels;

public sealed partial class DocumentationViewModel : ObservableObject
{
    private readonly LocalApiCredentialService _apiCredentials;
    private readonly LocalApiService _localApi;

    public DocumentationViewModel(
        LocalApiCredentialService apiCredentials,
        LocalApiService localApi)
    {
        _apiCredentials = apiCredentials;
        _localApi = localApi;
    }

    public string AppName => AppConstants.ProductName;

    public string AppVersion
    {
        get
        {
            var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            return version is null ? "نامشخص" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public string DocumentationTitle => $"راهنمای {AppName}";

    public string DocumentationSubtitle =>
        $"راهنمای داخلی نسخه {AppVersion} برای کاربری روزمره، عملیات انبوه و اتصال برنامه‌های ثالث";

    public string ApiBaseUrl => LocalApiService.BaseUrl;

    /// <summary>
    /// GetOrCreateToken is called on each read, so every sample and the copy command get the token
    /// from the credential service at that moment rather than from a cached field.
    /// </summary>
    public string ApiToken => _apiCredentials.GetOrCreateToken();

    /// <summary>
    /// There are three outcomes: running gives the ready text, stopped with a blank LastError gives
    /// the preparing text, and stopped with an error shows that error after a prefix.
    /// </summary>
    public string ApiStatus => _localApi.IsRunning
        ? "فعال و آماده دریافت درخواست"
        : string.IsNullOrWhiteSpace(_localApi.LastError)
            ? "در حال آماده‌سازی"
            : $"غیرفعال: {_localApi.LastError}";

    /// <summary>
    /// With $$, only double braces interpolate, so PowerShell's @{ } hash tables stay literal; the
    /// closing quotes' column sets how much indentation is stripped.
    /// </summary>
    public string PowerShellApiExample => $$"""
        $token = '{{ApiToken}}'
        $headers = @{
            Authorization = "Bearer $token"
            "Idempotency-Key" = "invoice-1001-sms"
        }
        $body = @{
            phoneNumber = "09121234567"
            message = "سلام، پیام تست از نرم‌افزار دیگر"
        } | ConvertTo-Json

        Invoke-RestMethod `
            -Method Post `
            -Uri "{{ApiBaseUrl}}/api/v1/sms" `
            -Headers $headers `
            -ContentType "application/json" `
            -Body $body
        """;

    public string PythonApiExample => $$"""
        import requests

        url = "{{ApiBaseUrl}}/api/v1/sms"
        headers = {
            "Authorization": "Bearer {{ApiToken}}",
            "Idempotency-Key": "invoice-1001-sms",
        }
        payload = {
            "phoneNumber": "09121234567",
            "message": "سلام، پیام تست از Python",
        }

        response = requests.post(url, headers=headers, json=payload, timeout=10)
        print(response.status_code, response.json())
        """;

    public string CSharpApiExample => $$"""
        using System.Net.Http.Headers;
        using System.Net.Http.Json;

        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", "{{ApiToken}}");
        client.DefaultRequestHeaders.Add("Idempotency-Key", "invoice-1001-sms");

        var response = await client.PostAsJsonAsync(
            "{{ApiBaseUrl}}/api/v1/sms",
            new { phoneNumber = "09121234567", message = "پیام تست از C#" });

        var result = await response.Content.ReadAsStringAsync();
        Console.WriteLine(result);
        """;

    public string JavaScriptApiExample => $$"""
        const response = await fetch("{{ApiBaseUrl}}/api/v1/sms", {
          method: "POST",
          headers: {
            "Authorization": "Bearer {{ApiToken}}",
            "Idempotency-Key": "invoice-1001-sms",
            "Content-Type": "application/json"
          },
          body: JSON.stringify({
            phoneNumber: "09121234567",
            message: "پیام تست از JavaScript"
          })
        });

        console.log(await response.json());
        """;

    /// <summary>
    /// The single-brace {jobId} stays literal under $$, leaving a placeholder for a real job id.
    /// </summary>
    public string JobStatusExample =>
        $$"""
        GET {{ApiBaseUrl}}/api/v1/jobs/{jobId}
        Authorization: Bearer {{ApiToken}}
        """;

    /// <summary>
    /// Clipboard access can throw when another process holds the clipboard, so any exception is
    /// caught and the UI is left unchanged.
    /// </summary>
    [RelayCommand]
    private void CopyApiToken()
    {
        try { System.Windows.Clipboard.SetText(ApiToken); }
        catch { }
    }

    [RelayCommand]
    private void CopyApiBaseUrl()
    {
        try { System.Windows.Clipboard.SetText(ApiBaseUrl); }
        catch { }
    }
}
