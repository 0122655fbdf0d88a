/*
 * Holds the embedded release signing public key as a base64 constant that is visible only inside
 * this assembly.
 */
namespace CallAgent.Core.Licensing
{
    /// <summary>
    /// A const is fixed at compile time, so replacing the key requires rebuilding this assembly.
    /// </summary>
    internal static class SecurityKeys
    {
        // The embedded release signing public key used to validate signed licenses.
        internal const string ReleaseSigningPublicKeyBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAr9HGe0cfyUx07fUG2trvsJMll6NQk3oNDrR3s68UWou1XBW+mEUizEnq0yRjDwe2Sh6bfFfusdqEUs1FW4gcAUjEwLytsMcC/k0ajDHhjrxy1R5gb+RO/s22IC89NegQMOw8THRknNIsZtXOEKUR6wcbrXC6joTrYbFENAkcFuXJuXc1VAfJb2Gd2tyHiiXL4XF2SmOG5rtW55kI9Elrhg2mrlYKsphPuRKwTjJfteJ36PJn+uiPxXHu7l47RYFBaaQwSVihJGSMGVci2izssfPjbzbePBWOU7ulZSOmtTOLej7oe6PVP3yXgwLVRUI4qDBLcfOqhNWlBDyeR+YuQQIDAQAB";
    }
}
