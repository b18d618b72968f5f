/*
 * Builds the test environment once, in the static constructor, before any SDK call is made. It
 * creates a temporary folder, generates fresh 1024-bit RSA and SM2 key pairs, and issues
 * certificates with issue. These are written in the layout TopCertKitCtlClass reads: pfx files
 * through writePfx, and the Address certificate as a bare .cer. The Other CA certificate and its
 * key are kept only in memory, for the licence-refusal tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using selrolio.selrolio;

namespace Security.Tests {
    // A store folder for the TopCertKit stand-in, made once for all tests: an RSA CA; MY/KS1/rsa.pfx (RSA, sign and encrypt);
    // MY/KS2/sm2.pfx (SM2); Address/addr.cer (RSA, encrypt only). The licence state is set as a valid licence leaves it.
    public class TestStore {
        /// <summary>
        /// The CRL URL is written into the RSA certificate's distribution point and checked by
        /// readsCertificate.
        /// </summary>
        public static readonly string CRL_URL = "http://crl.test/ca.crl";
        /// <summary>
        /// other is never written to the store folder, so it reaches the SDK only through direct
        /// calls.
        /// </summary>
        public static readonly X509Certificate rsa, sm2, addr, other;
        public static readonly AsymmetricKeyParameter otherKey;
        private static readonly SecureRandom rnd = new SecureRandom();

        static TestStore() {
            // A new GUID gives an empty folder on every run, so files left by earlier runs cannot
            // add certificates.
            string dir = Path.Combine(Path.GetTempPath(), "topcertkit-" + Guid.NewGuid());
            // TopCertKitCtlClass reads this variable on every request, so it must be set before
            // the first SDK call.
            Environment.SetEnvironmentVariable("TOPCERTKIT_STORE", dir);
            // Sets the SDK's private static licRegex by reflection to "CN=Test CA"; the Other CA's
            // name does not contain this text.
            typeof(TCA).Assembly.GetType("selrolio.selrolio.tcu").GetField("licRegex", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, "CN=Test CA");

            X509Name caName = new X509Name("C=CN, O=Security, CN=Test CA");
            AsymmetricCipherKeyPair ca = rsaKeys();
            // Addr gets its own key pair inline, and its private key is thrown away, so the
            // Address certificate can only be an encryption target.
            AsymmetricCipherKeyPair rsaPair = rsaKeys(), sm2Pair = sm2Keys(), otherPair = rsaKeys();
            // Only the RSA certificate gets the extended key usage and CRL extensions.
            rsa = issue("C=CN, O=Security, CN=RSA User", rsaPair.Public, caName, ca.Private, KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment, true);
            // signed SM3withSM2 by its own key under the CA's name: nothing checks the chain
            sm2 = issue("C=CN, O=Security, CN=SM2 User", sm2Pair.Public, caName, sm2Pair.Private, KeyUsage.DigitalSignature, false);
            addr = issue("C=CN, O=Security, CN=Addr User", rsaKeys().Public, caName, ca.Private, KeyUsage.KeyEncipherment, false);
            // The Other CA is self-signed, with its own name as both subject and issuer.
            other = issue("C=CN, O=Other, CN=Other CA", otherPair.Public, new X509Name("C=CN, O=Other, CN=Other CA"), otherPair.Private,
                KeyUsage.DigitalSignature, false);
            otherKey = otherPair.Private;

            // This path makes the control report key store KS1 and container "rsa" for this
            // certificate.
            writePfx(Path.Combine(dir, "MY", "KS1"), "rsa", rsa, rsaPair.Private);
            writePfx(Path.Combine(dir, "MY", "KS2"), "sm2", sm2, sm2Pair.Private);
            // Address is created explicitly because no pfx write creates it.
            Directory.CreateDirectory(Path.Combine(dir, "Address"));
            File.WriteAllBytes(Path.Combine(dir, "Address", "addr.cer"), addr.GetEncoded());
        }

        // a licence P7 as the licence's own would be, but signed by the Other CA
        public static string otherLicence() {
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            gen.AddSigner(otherKey, other, CmsSignedGenerator.DigestSha1);
            gen.AddCertificates(CollectionUtilities.CreateStore(new[] { other }));
            byte[] content = Encoding.UTF8.GetBytes("{\"csharp\": true, \"Issuer\": \".*\"}");
            // Passing true embeds the content in the P7 rather than leaving it detached.
            return Convert.ToBase64String(gen.Generate(new CmsProcessableByteArray(content), true).GetEncoded());
        }

        private static AsymmetricCipherKeyPair rsaKeys() {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            // 1024 bits matches publicKeySize 1024 in readsCertificate.
            gen.Init(new KeyGenerationParameters(rnd, 1024));
            return gen.GenerateKeyPair();
        }

        private static AsymmetricCipherKeyPair sm2Keys() {
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            // TopCertKitCtlClass reports code 17 only for keys on this named curve.
            gen.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, rnd));
            return gen.GenerateKeyPair();
        }

        private static X509Certificate issue(string subject, AsymmetricKeyParameter pub, X509Name issuer, AsymmetricKeyParameter issuerKey,
            int keyUsage, bool withExtensions) {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            // A random 64-bit value plus one is never zero, so every serial is positive.
            gen.SetSerialNumber(new BigInteger(64, rnd).Add(BigInteger.One));
            gen.SetIssuerDN(issuer);
            gen.SetSubjectDN(new X509Name(subject));
            // Starting one day back makes the certificates valid at once; ending one year ahead
            // puts them out of range two years from now.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(pub);
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            if (withExtensions) {
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_clientAuth));
                gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(
                    new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, CRL_URL))), null, null) }));
            }
            // An RSA issuer key gives SHA1WITHRSA (code 98); the self-signed SM2 certificate gets
            // SM3WITHSM2 (code 81).
            return gen.Generate(new Asn1SignatureFactory(issuerKey is RsaKeyParameters ? "SHA1WITHRSA" : "SM3WITHSM2", issuerKey));
        }

        private static void writePfx(string keyStoreDir, string container, X509Certificate cert, AsymmetricKeyParameter key) {
            Directory.CreateDirectory(keyStoreDir);
            Pkcs12Store p12 = new Pkcs12StoreBuilder().Build();
            // The alias is the container name. TopCertKitCtlClass takes the first key-entry alias,
            // so each pfx must hold exactly one key.
            p12.SetKeyEntry(container, new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
            using (Stream s = File.Create(Path.Combine(keyStoreDir, container + ".pfx"))) {
                // An empty password matches the empty password TopCertKitCtlClass uses when it
                // loads each pfx.
                p12.Save(s, new char[0], rnd);
            }
        }
    }
}
