namespace CallAgent.Core.Sim800L;

/// <summary>
/// An SMS whose submission the modem neither confirmed nor rejected, so it may or may not have
/// been sent.
/// </summary>
public class SmsDeliveryUncertainException : Exception
{
    public SmsDeliveryUncertainException(string message) : base(message)
    {
    }
}
