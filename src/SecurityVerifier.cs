/*
 * Hashes bytes and files with SHA-256 as uppercase hex and checks a manifest before it is used.
 * VerifyManifest compares the manifest's hash with both the expected value and the value recorded
 * in the signature document. It then checks the schema and algorithm, and verifies an ECDSA
 * signature over the raw bytes with the built-in public key. FixedEqualsHex makes the hash
 * comparisons on decoded bytes, so letter case and surrounding whitespace do not matter.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace QuataLin;

/// <summary>Verifies the signed manifest and file hashes.</summary>
internal static class SecurityVerifier
{
  internal static string Sha256Hex(ReadOnlySpan<byte> data) =>
    Convert.ToHexString(SHA256.HashData(data));

  internal static string Sha256File(string path)
  {
    // A 1 MiB buffer with the sequential-scan hint streams the file to the hash instead of loading
    // it whole.
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
      bufferSize: 1024 * 1024, FileOptions.SequentialScan);
    return Convert.ToHexString(SHA256.HashData(stream));
  }

  internal static void VerifyManifest(byte[] manifestBytes, SignatureDocument signature,
    string expectedManifestSha256)
  {
    var actualHash = Sha256Hex(manifestBytes);
    // Both matches are required; a mismatch with either the caller's hash or the signed hash, or
    // malformed hex in either, throws InvalidDataException.
    if (!FixedEqualsHex(actualHash, expectedManifestSha256) ||
        !FixedEqualsHex(actualHash, signature.ManifestSha256))
      throw new InvalidDataException("O hash SHA-256 do manifesto nao corresponde ao canal assinado.");

    if (signature.Schema != 1 ||
        !string.Equals(signature.Algorithm, SecurityConstants.SignatureAlgorithm, StringComparison.Ordinal))
      throw new InvalidDataException("O algoritmo da assinatura do manifesto nao e suportado.");

    byte[] publicKeyDer;
    byte[] signatureBytes;
    try
    {
      publicKeyDer = Convert.FromBase64String(SecurityConstants.PublicKeySpkiBase64);
      signatureBytes = Convert.FromBase64String(signature.Signature);
    }
    catch (FormatException exception)
    {
      throw new InvalidDataException("A assinatura do manifesto possui codificacao invalida.", exception);
    }

    using var ecdsa = ECDsa.Create();
    // The consumed-byte check rejects key data with trailing bytes, and the signature must be the
    // fixed-length r-then-s form from IEEE P1363, not DER.
    ecdsa.ImportSubjectPublicKeyInfo(publicKeyDer, out int consumedBytes);
    if (consumedBytes != publicKeyDer.Length ||
        !ecdsa.VerifyData(manifestBytes, signatureBytes, HashAlgorithmName.SHA256,
          DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
      throw new CryptographicException("A assinatura digital do manifesto foi recusada.");
  }

  /// <summary>
  /// Malformed or odd-length hex gives false instead of throwing, and FixedTimeEquals takes the
  /// same time wherever the bytes first differ.
  /// </summary>
  internal static bool FixedEqualsHex(string left, string right)
  {
    try
    {
      var leftBytes = Convert.FromHexString(left.Trim());
      var rightBytes = Convert.FromHexString(right.Trim());
      return leftBytes.Length == rightBytes.Length &&
        CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
    catch (FormatException)
    {
      return false;
    }
  }
}
