using CallAgent.Core.Interfaces;
using Microsoft.Win32;
using System.Text.Json;
using System.Runtime.Versioning;

namespace CallAgent.Core.Licensing
{
    /// <summary>
    /// Represents the outcome of a license validation process.
    /// </summary>
    public enum LicenseStatus
    {
        Valid,
        Invalid,
        Expired,
        /// <summary>
        /// The licence was issued for a different machine's hardware id.
        /// </summary>
        HardwareMismatch,
        /// <summary>
        /// The system clock appears to have been set back.
        /// </summary>
        TimeTampered,
        NoLicense
    }
}
