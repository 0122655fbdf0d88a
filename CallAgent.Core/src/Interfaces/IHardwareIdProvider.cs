/*
 * Supplies one string that identifies the machine, obtained synchronously.
 */
namespace CallAgent.Core.Interfaces
{
    public interface IHardwareIdProvider
    {
        string GetHardwareId();
    }
}
