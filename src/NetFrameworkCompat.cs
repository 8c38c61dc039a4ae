/*
 * Supplies, for .NET Framework 4.8 and Mono, types and members with the names and call shapes of
 * newer .NET APIs. These cover application startup setup, ECDSA verification built on
 * BouncyCastle, and Environment.ProcessPath as a C# extension member.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace QuataLin;

/// <summary>What the .NET 6+ SDK generates and what net48 and Mono lack.</summary>
internal static class ApplicationConfiguration
{
  internal static void Initialize()
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}

internal enum DSASignatureFormat
{
  IeeeP1363FixedFieldConcatenation,
}

/// <summary>ECDSA verification done with BouncyCastle: Mono has no ECDsa.</summary>
internal sealed class ECDsa : IDisposable
{
  private AsymmetricKeyParameter? publicKey;

  internal static ECDsa Create() => new();

  /// <summary>
  /// Must run before VerifyData, which passes publicKey to the signer; bytesRead is the length of
  /// the parsed key re-encoded as DER.
  /// </summary>
  internal void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
  {
    var info = SubjectPublicKeyInfo.GetInstance(source);
    publicKey = PublicKeyFactory.CreateKey(info);
    bytesRead = info.GetDerEncoded().Length;
  }

  internal bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm,
    DSASignatureFormat signatureFormat)
  {
    // For SHA256 this requests BouncyCastle's SHA256withPLAIN-ECDSA, which takes the signature as
    // fixed-width r followed by s, the IEEE P1363 layout.
    var signer = SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");
    signer.Init(false, publicKey);
    signer.BlockUpdate(data, 0, data.Length);
    return signer.VerifySignature(signature);
  }

  public void Dispose()
  {
  }
}

internal static class EnvironmentCompat
{
  extension(Environment)
  {
    /// <summary>The launcher itself; under Mono the process is mono-sgen, so the entry assembly.</summary>
    public static string? ProcessPath
    {
      get
      {
        // Mono is recognised by the Mono.Runtime type being loadable.
        if (Type.GetType("Mono.Runtime") != null)
          return Assembly.GetEntryAssembly()?.Location;
        using var process = Process.GetCurrentProcess();
        return process.MainModule?.FileName;
      }
    }
  }
}
