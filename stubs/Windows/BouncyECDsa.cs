// Windows stand-in (not the product): the ECDsa that Windows' CNG gives, here on BouncyCastle,
// registered with CryptoConfig because Mono's ECDsa.Create() has none. Verifies P-256 signatures.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace WindowsStandIn;

public sealed class BouncyECDsa : ECDsa
{
    private ECPublicKeyParameters? key;

    public BouncyECDsa() { KeySizeValue = 256; LegalKeySizesValue = [new KeySizes(256, 256, 0)]; }

    public override void ImportParameters(ECParameters parameters)
    {
        var curve = ECNamedCurveTable.GetByName("P-256");
        var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
        key = new ECPublicKeyParameters(curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y)), domain);
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        using var hash = HashAlgorithm.Create(hashAlgorithm.Name!)!;
        return hash.ComputeHash(data, offset, count);
    }

    /// <summary>
    /// The signature is r | s, each as long as the key size in bytes.
    /// </summary>
    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (key is null || signature.Length != 64) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, key);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    /// <summary>
    /// This stand-in holds public keys only.
    /// </summary>
    public override byte[] SignHash(byte[] hash) => throw new CryptographicException("Kein privater Schlüssel.");
}
