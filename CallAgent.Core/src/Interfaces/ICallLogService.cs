using CallAgent.Core.Enums;

namespace CallAgent.Core.Interfaces;

/// <summary>
/// Tracks the phone number and type of the current call.
/// </summary>
public interface ICallLogService
{
    /// <summary>
    /// Records the number for the current call so it can be read back later.
    /// </summary>
    void SetOutgoingNumber(string phoneNumber);
    void SetCallType(CallType type);
    string GetCurrentPhoneNumber();
    CallType GetCurrentCallType();
}
