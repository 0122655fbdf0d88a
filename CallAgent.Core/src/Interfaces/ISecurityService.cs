/*
 * Checks a license's signature and stores license data encrypted, either to a file or as a byte
 * array meant for the registry.
 */
using CallAgent.Core.Licensing;

namespace CallAgent.Core.Interfaces
{
    public interface ISecurityService
    {
        bool VerifySignature(LicenseData license);

        // File-based methods
        void SaveEncrypted(string filePath, LicenseData license);
        LicenseData? LoadEncrypted(string filePath);

        // Byte-based JSON methods (For Registry)
        byte[] SaveEncrypted_Bytes(string text);
        string LoadEncrypted_Bytes(byte[] data);
    }
}
