// Stand-in for src/SecurityConstants.cs in Debug builds: a test P-256 key, whose private half only the
// stand-in update server (stubs/UpdateServer) holds, and that server's loopback channel.
namespace QuataLin;

internal static class SecurityConstants
{
    internal const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5bmndr86zCunFuUevWvD3I1wQUIV/ubvvhD72qSMgarX4I5aNS5OH+t3LCz7MAmdUERHusxrqykQH0d7Gw8Bew==";
    internal const string SignatureAlgorithm = "ECDSA_P256_SHA256_P1363";
    internal const string DefaultChannelUrl = "http://127.0.0.1:8787/launcher/channels/beta.json";
}
