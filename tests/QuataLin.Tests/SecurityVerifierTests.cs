/*
 * Checks VerifyManifest against signatures from UpdateServer.Sign, made with the Debug test key
 * whose public half is in SecurityConstants. A correct signature passes, while changed bytes, a
 * wrong expected hash, another algorithm name or a signature from another key each throw. A bad
 * signature gives CryptographicException, and a bad hash or algorithm gives InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace QuataLin.Tests;

public class SecurityVerifierTests
{
  private static readonly byte[] Manifest = Encoding.UTF8.GetBytes("{\"Schema\":2,\"Channel\":\"beta\"}");

  /// <summary>
  /// Fills in the algorithm and a hash that match the given bytes, so each case changes only what
  /// it tests.
  /// </summary>
  private static SignatureDocument Signed(byte[] manifest, string signature) => new()
  {
    Schema = 1,
    Algorithm = SecurityConstants.SignatureAlgorithm,
    ManifestSha256 = SecurityVerifier.Sha256Hex(manifest),
    Signature = signature,
  };

  [Fact]
  public void AManifestSignedWithTheDebugKeyPasses() =>
    SecurityVerifier.VerifyManifest(Manifest, Signed(Manifest, UpdateServer.Sign(Manifest)),
      SecurityVerifier.Sha256Hex(Manifest));

  [Fact]
  public void ChangedBytesAnotherHashAlgorithmOrKeyAreRefused()
  {
    var hash = SecurityVerifier.Sha256Hex(Manifest);
    var changed = Encoding.UTF8.GetBytes("{\"Schema\":2,\"Channel\":\"gamma\"}");
    // The signature covers the original bytes, while the document, the expected hash and the bytes
    // all belong to the changed ones: the hashes agree but the signature does not.
    Assert.Throws<CryptographicException>(() => SecurityVerifier.VerifyManifest(
      changed, Signed(changed, UpdateServer.Sign(Manifest)), SecurityVerifier.Sha256Hex(changed)));
    // The original bytes are checked against an expected hash of other bytes.
    Assert.Throws<InvalidDataException>(() => SecurityVerifier.VerifyManifest(
      Manifest, Signed(Manifest, UpdateServer.Sign(Manifest)), SecurityVerifier.Sha256Hex(changed)));

    var otherAlgorithm = Signed(Manifest, UpdateServer.Sign(Manifest));
    // A different algorithm name is refused even though the signature itself is valid.
    otherAlgorithm.Algorithm = "ECDSA_P384_SHA384_P1363";
    Assert.Throws<InvalidDataException>(() => SecurityVerifier.VerifyManifest(Manifest, otherAlgorithm, hash));

    // A fresh random P-256 key signs the same bytes in the same P1363 format, so only the key
    // differs.
    var generator = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
    generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
    var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
    signer.Init(true, generator.GenerateKeyPair().Private);
    signer.BlockUpdate(Manifest, 0, Manifest.Length);
    Assert.Throws<CryptographicException>(() => SecurityVerifier.VerifyManifest(
      Manifest, Signed(Manifest, System.Convert.ToBase64String(signer.GenerateSignature())), hash));
  }
}
