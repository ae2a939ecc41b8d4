/*
 * Creates, stores and uses the P-256 key pairs behind ES256 passkeys on BouncyCastle. A key is a
 * 32-byte big-endian scalar d plus its 65-byte uncompressed point, which PublicKey derives from d.
 * ToPem wraps both in PKCS#8. FromPem and PublicFromPem both go through Read, which accepts PKCS#8
 * or SEC1 and yields null for anything else. Sign needs only d, and Spki wraps a point as a DER
 * SubjectPublicKeyInfo.
 */
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO.Pem;

namespace AlveTor
{
    // ES256 passkey keys (NIST P-256) on BouncyCastle; private keys are kept as PEM text.
    internal static class P256
    {
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByOid(X9ObjectIdentifiers.Prime256v1);
        private static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        /// <summary>
        /// id-ecPublicKey with prime256v1 as its parameters; written into every PEM and SPKI, and
        /// Read refuses a PKCS#8 key whose algorithm identifier differs from it.
        /// </summary>
        private static readonly AlgorithmIdentifier Alg = new AlgorithmIdentifier(X9ObjectIdentifiers.IdECPublicKey, X9ObjectIdentifiers.Prime256v1);

        // The 32-byte private scalar; pub is the uncompressed point 0x04 || X || Y.
        public static byte[] NewKey(out byte[] pub)
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            // AsUnsignedByteArray pads to 32 bytes, so a scalar with leading zero bytes still
            // comes out 32 bytes long.
            byte[] d = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)gen.GenerateKeyPair().Private).D);
            pub = PublicKey(d);
            return d;
        }

        public static byte[] PublicKey(byte[] d)
        {
            // Computes d·G and normalizes it to affine coordinates before encoding; false selects
            // the uncompressed 65-byte form.
            return Curve.G.Multiply(new BigInteger(1, d)).Normalize().GetEncoded(false);
        }

        // PKCS#8 "PRIVATE KEY", public key included.
        public static string ToPem(byte[] priv, byte[] pub)
        {
            // The inner SEC1 structure carries the public point but null curve parameters, so the
            // curve is named only by the outer AlgorithmIdentifier.
            var info = new PrivateKeyInfo(Alg, new ECPrivateKeyStructure(256, new BigInteger(1, priv), new DerBitString(pub), null));
            var sw = new StringWriter();
            new PemWriter(sw).WriteObject(new PemObject("PRIVATE KEY", info.GetEncoded()));
            return sw.ToString();
        }

        // The private scalar, or null when the text is not a readable P-256 key.
        public static byte[] FromPem(string pem)
        {
            ECPrivateKeyStructure k = Read(pem);
            return k == null ? null : BigIntegers.AsUnsignedByteArray(32, k.GetKey());
        }

        public static byte[] PublicFromPem(string pem)
        {
            ECPrivateKeyStructure k = Read(pem);
            // Null both for an unreadable key and for one with no embedded public point; otherwise
            // the bit string's bytes, the point as ToPem stored it.
            return k == null || k.GetPublicKey() == null ? null : k.GetPublicKey().GetBytes();
        }

        // PKCS#8 or SEC1 "EC PRIVATE KEY" on the P-256 curve.
        private static ECPrivateKeyStructure Read(string pem)
        {
            // Any PEM or ASN.1 parse error lands in the catch below and becomes null, so callers
            // see a single failure value.
            try
            {
                PemObject o = new PemReader(new StringReader(pem)).ReadPemObject();
                if (o == null) return null;
                if (o.Type == "PRIVATE KEY")
                {
                    PrivateKeyInfo info = PrivateKeyInfo.GetInstance(o.Content);
                    if (!Alg.Equals(info.PrivateKeyAlgorithm)) return null;
                    return ECPrivateKeyStructure.GetInstance(info.ParsePrivateKey());
                }
                if (o.Type != "EC PRIVATE KEY") return null;
                ECPrivateKeyStructure k = ECPrivateKeyStructure.GetInstance(o.Content);
                // A SEC1 key must name prime256v1 in its parameters; a key with no parameters
                // compares unequal and is refused.
                return X9ObjectIdentifiers.Prime256v1.Equals(k.GetParameters()) ? k : null;
            }
            catch (Exception) { return null; }
        }

        // DER SubjectPublicKeyInfo of the point.
        public static byte[] Spki(byte[] pub)
        {
            return new SubjectPublicKeyInfo(Alg, pub).GetEncoded();
        }

        // ECDSA with SHA-256, DER-encoded as WebAuthn's ES256 wants; BouncyCastle needs only d.
        public static byte[] Sign(byte[] d, byte[] pub, byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, new ECPrivateKeyParameters(new BigInteger(1, d), Domain));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
    }
}
