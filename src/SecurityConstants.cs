/*
 * Holds the public key, signature scheme name and default update channel address as compile-time
 * constants.
 */
namespace QuataLin;

internal static class SecurityConstants
{
    internal const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUDqG8QCzTKOR12sI0GCh5GbbY1QcD48TULsdzb2tcZWeQ2PRFGBpsx3Q/cr4s2CFL7m/GFohnCOS1cGGPB41eA==";
    /// <summary>
    /// P1363 format means a raw fixed-length r-then-s signature, not DER-encoded.
    /// </summary>
    internal const string SignatureAlgorithm = "ECDSA_P256_SHA256_P1363";
    internal const string DefaultChannelUrl = "https://update.launcher-server.example/launcher/channels/beta.json";
}
