/*
 * Tests the selrolio SDK classes (TCA, Certificate, CertStore, CertSet, Pkcs7, CryptoUtil,
 * CertInfo) end to end against TopCertKitCtlClass. Every test reads the certificates, key stores
 * and licence state that the TestStore fixture prepares once in its static constructor. The tests
 * cover certificate parsing, store listing and filtering, attached, detached and raw signing and
 * encryption with RSA and SM2 keys, symmetric ciphers, random bytes and the control's date text.
 * Expected subject strings put CN first, and list assertions also check order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using selrolio.selrolio;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Security.Tests {
    public class SdkTests : IClassFixture<TestStore> {
        /// <summary>
        /// DATA and TAMPERED differ in one character, so a signature over DATA must fail to verify
        /// against TAMPERED.
        /// </summary>
        private static readonly byte[] DATA = Encoding.UTF8.GetBytes("pay 100 to Alice");
        private static readonly byte[] TAMPERED = Encoding.UTF8.GetBytes("pay 900 to Alice");

        /// <summary>
        /// Builds the SDK certificate from DER bytes. For TestStore.other this constructor throws,
        /// because that issuer is outside the licence state TestStore sets.
        /// </summary>
        private static Certificate cert(BcCertificate c) {
            return new Certificate(c.GetEncoded());
        }

        /// <summary>
        /// Keeps the set's index order, so assertions on the result check order as well as
        /// membership.
        /// </summary>
        private static List<string> subjects(CertSet set) {
            return Enumerable.Range(0, set.size()).Select(i => set.get(i).subject()).ToList();
        }

        [Fact]
        public void licenceAndIssuerOutsideItAreRefused() {
            // The licence here is signed by the Other CA and must be refused with the same message
            // as an unlicensed certificate.
            Exception e = Assert.ThrowsAny<Exception>(() => TCA.config("{\"license\": \"" + TestStore.otherLicence() + "\"}"));
            Assert.Equal("cert no in lic", e.Message);
            e = Assert.ThrowsAny<Exception>(() => cert(TestStore.other));
            Assert.Equal("cert no in lic", e.Message);
        }

        [Fact]
        public void readsCertificate() {
            // The string constructor takes base64, and toBase64 must return the same text.
            Certificate c = new Certificate(Convert.ToBase64String(TestStore.rsa.GetEncoded()));
            Assert.Equal(TestStore.rsa.SerialNumber.ToString(16).ToUpper(), c.serialNumber());
            // TestStore issues this name as C, O, CN; winDn in TopCertKitCtlClass lists the parts
            // last to first, giving CN, O, C.
            Assert.Equal("CN=RSA User, O=Security, C=CN", c.subject());
            Assert.Equal("CN=Test CA, O=Security, C=CN", c.issuer());
            // Equality to the tick holds because certificate times carry whole seconds and the
            // control's GMT text also carries whole seconds.
            Assert.Equal(TestStore.rsa.NotBefore, c.notBefore().ToUniversalTime());
            Assert.Equal(TestStore.rsa.NotAfter, c.notAfter().ToUniversalTime());
            Assert.Equal(TestStore.CRL_URL, c.crlUrl());
            // TopCertKitCtlClass reports SHA-1 with RSA as code 98, and the SDK names that code
            // SHA1WithRSA.
            Assert.Equal("SHA1WithRSA", c.signAlg());
            Assert.Equal("RSA", c.publicKeyAlg());
            // TestStore makes 1024-bit RSA keys, which the control reports as code 1.
            Assert.Equal(1024, c.publicKeySize());
            // Only the DigitalSignature and KeyEncipherment bits are set on this certificate, and
            // the names come back in bit order.
            Assert.Equal(new[] { "digitalSignature", "keyEncipherment" }, c.keyUsage());
            Assert.Equal(new[] { "clientAuth" }, c.extededKeyUsage());
            Assert.Equal(Convert.ToBase64String(TestStore.rsa.GetEncoded()), c.toBase64());
        }

        [Fact]
        public void listsKeyStoresAndTheirCertificates() {
            // The key stores are the subfolders under MY. Address holds only a bare .cer file, so
            // it adds no key store name.
            Assert.Equal(new[] { "KS1", "KS2" }, CertStore.listStore().OrderBy(s => s));
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN" }, subjects(CertStore.byName("KS1").listCerts()));
            // byCert finds KS2 because that store holds the SM2 certificate's pfx.
            Assert.Equal(new[] { "CN=SM2 User, O=Security, C=CN" }, subjects(CertStore.byCert(cert(TestStore.sm2)).listCerts()));
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN", "CN=SM2 User, O=Security, C=CN", "CN=Addr User, O=Security, C=CN" },
                subjects(CertStore.listAllCerts()));
            // An unknown store name gives null rather than an exception.
            Assert.Null(CertStore.byName("NoSuchStore"));
        }

        [Fact]
        public void filtersCertificates() {
            CertSet all = CertStore.listAllCerts();
            Assert.Equal(3, all.size());
            // The serial is searched in lower case while the control reports it in upper case, so
            // this match must ignore case.
            Assert.Equal(new[] { "CN=SM2 User, O=Security, C=CN" }, subjects(all.bySerialnumber(TestStore.sm2.SerialNumber.ToString(16).ToLower())));
            Assert.Equal(0, all.bySerialnumber("1234").size());
            // "Addr" is only part of the subject, so bySubject must match substrings.
            Assert.Equal(new[] { "CN=Addr User, O=Security, C=CN" }, subjects(all.bySubject("Addr")));
            // The SM2 certificate is self-signed but carries the CA's name as issuer, so all three
            // certificates match.
            Assert.Equal(3, all.byIssuer("CN=Test CA").size());
            Assert.Equal(0, all.byIssuer("Other").size());
            // Every certificate runs from one day ago to one year ahead, so all are valid now and
            // none is valid two years from now.
            Assert.Equal(3, all.byValidity().size());
            Assert.Equal(0, all.byValidity(DateTime.Now.AddYears(2)).size());
        }

        [Fact]
        public void keyUsageNamesAndFilters() {
            // The flags come back as names in bit order, and zero gives an empty list.
            Assert.Equal(new[] { "digitalSignature", "cRLSign", "decipherOnly" },
                tcu.convKeyUsageNum2Arr((int)(TcaKeyUsage.digitalSignature | TcaKeyUsage.cRLSign | TcaKeyUsage.decipherOnly)));
            Assert.Empty(tcu.convKeyUsageNum2Arr(0));
            CertSet all = CertStore.listAllCerts();
            // forSign keeps certificates with digitalSignature. Addr has only keyEncipherment, and
            // SM2 lacks it.
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN", "CN=SM2 User, O=Security, C=CN" }, subjects(all.forSign("")));
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN", "CN=Addr User, O=Security, C=CN" }, subjects(all.forEncrypt("")));
            // byKeyUsage keeps only certificates with every requested usage; RSA is the only one
            // with both.
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN" }, subjects(all.byKeyUsage(TCA.digitalSignature | TCA.keyEncipherment)));
            // The names are given in an order different from bit order, so matching must not
            // depend on order.
            Assert.Equal(new[] { "CN=RSA User, O=Security, C=CN" }, subjects(all.byKeyUsage(new List<string> { "keyEncipherment", "digitalSignature" })));
            Assert.Equal(0, all.byKeyUsage(TCA.keyCertSign).size());
        }

        [Fact]
        public void byValidityAtItsBounds() {
            CertSet one = CertStore.listAllCerts().bySubject("RSA User");
            Certificate c = one.get(0);
            // Both bounds are inclusive, and one second outside either bound excludes the
            // certificate.
            Assert.Equal(1, one.byValidity(c.notBefore()).size());
            Assert.Equal(1, one.byValidity(c.notAfter()).size());
            Assert.Equal(0, one.byValidity(c.notBefore().AddSeconds(-1)).size());
            Assert.Equal(0, one.byValidity(c.notAfter().AddSeconds(1)).size());
        }

        [Fact]
        public void signsAndVerifiesP7() {
            Certificate c = cert(TestStore.rsa);
            // signP7 attaches the content by default, and verify() returns the signer's
            // certificate.
            Assert.Equal(c.subject(), new Pkcs7(c.signP7(DATA)).verify().subject());
            Pkcs7 detached = new Pkcs7(c.signP7(DATA, false));
            Assert.Equal(c.subject(), detached.verify(DATA).subject());
            // A detached signature checked against other data gives null rather than an exception.
            Assert.Null(detached.verify(TAMPERED));
        }

        [Fact]
        public void signsAndVerifiesRaw() {
            Certificate c = cert(TestStore.rsa);
            byte[] signature = c.signRaw(DATA);
            Assert.True(c.verifyRaw(signature, DATA));
            Assert.False(c.verifyRaw(signature, TAMPERED));
        }

        [Fact]
        public void encryptsAndDecryptsP7() {
            // This test uses RSA because TopCertKitCtlClass cannot build a CMS envelope for SM2
            // recipients.
            byte[] p7 = cert(TestStore.rsa).encryptP7(DATA);
            Assert.NotEqual(DATA, p7);
            Assert.Equal(DATA, new Pkcs7(p7).decrypt());
        }

        [Fact]
        public void encryptsAndDecryptsRaw() {
            Certificate c = cert(TestStore.rsa);
            byte[] encrypted = c.encryptRaw(DATA);
            // Raw RSA encryption uses PKCS#1 padding with random bytes, so the test checks only
            // that the ciphertext differs from DATA and decrypts back.
            Assert.NotEqual(DATA, encrypted);
            Assert.Equal(DATA, c.decryptRaw(encrypted));
        }

        [Fact]
        public void sm2SignsVerifiesEncryptsAndDecryptsRaw() {
            Certificate c = cert(TestStore.sm2);
            Assert.Equal("SM2", c.publicKeyAlg());
            Assert.Equal(256, c.publicKeySize());
            // The control reports code 81 for SM3 with SM2, which the SDK names SM3WithSM2.
            Assert.Equal("SM3WithSM2", c.signAlg());
            byte[] signature = c.signRaw(DATA);
            Assert.True(c.verifyRaw(signature, DATA));
            Assert.False(c.verifyRaw(signature, TAMPERED));
            Assert.Equal(DATA, c.decryptRaw(c.encryptRaw(DATA)));
        }

        [Fact]
        public void readsPkcs7() {
            byte[] p7 = cert(TestStore.rsa).signP7(DATA);
            Pkcs7 fromBytes = new Pkcs7(p7);
            Assert.Equal(Convert.ToBase64String(p7), fromBytes.toBase64());
            // contentMessage decodes the attached content as text.
            Assert.Equal("pay 100 to Alice", fromBytes.contentMessage());
            Assert.Equal(fromBytes.toBase64(), new Pkcs7(fromBytes.toBase64()).toBase64());
        }

        [Fact]
        public void randomBytes() {
            byte[] a = CryptoUtil.random(32);
            Assert.Equal(32, a.Length);
            // Two 32-byte draws are equal with chance 2^-256, so this check cannot fail by
            // accident in practice.
            Assert.NotEqual(a, CryptoUtil.random(32));
        }

        [Fact]
        public void symmetricCiphersRoundTrip() {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string b64File = Path.Combine(dir, "enc.b64"), plainFile = Path.Combine(dir, "plain.bin");
            foreach (TcaAlg alg in new[] { TcaAlg.SM4, TcaAlg.DES3 }) {
                // SM4 takes a 16-byte key and a 16-byte IV; DES3 takes a 24-byte key and an 8-byte
                // IV.
                byte[] key = CryptoUtil.random(alg == TcaAlg.SM4 ? 16 : 24), iv = CryptoUtil.random(alg == TcaAlg.SM4 ? 16 : 8);
                File.WriteAllText(b64File, Convert.ToBase64String(CryptoUtil.symmEnc(key, iv, alg, DATA)));
                // symmDec reads base64 text from one file and writes raw bytes to another. After
                // the loop plainFile holds DATA, and the AES round trip below starts from it.
                CryptoUtil.symmDec(key, iv, alg, b64File, plainFile);
                Assert.Equal(DATA, File.ReadAllBytes(plainFile));
            }
            byte[] aesKey = CryptoUtil.random(16), aesIv = CryptoUtil.random(16);
            string encFile = Path.Combine(dir, "enc.bin"), backFile = Path.Combine(dir, "back.bin");
            CryptoUtil.symmEncFile2File(aesKey, aesIv, TcaAlg.AES, plainFile, encFile);
            CryptoUtil.symmDecFile2File(aesKey, aesIv, TcaAlg.AES, encFile, backFile);
            Assert.NotEqual(DATA, File.ReadAllBytes(encFile));
            Assert.Equal(DATA, File.ReadAllBytes(backFile));
        }

        [Fact]
        public void sm4MatchesBouncyCastle() {
            // A fixed key of bytes 0 to 15 and an IV of bytes 16 to 31 let the SDK output be
            // compared directly with BouncyCastle's SM4 in CBC mode with PKCS7 padding.
            byte[] key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(), iv = Enumerable.Range(16, 16).Select(i => (byte)i).ToArray();
            var sm4 = CipherUtilities.GetCipher("SM4/CBC/PKCS7PADDING");
            sm4.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
            Assert.Equal(sm4.DoFinal(DATA), CryptoUtil.symmEnc(key, iv, TcaAlg.SM4, DATA));
        }

        [Fact]
        public void certInfoReadsBothDateForms() {
            // The two dates use the control's formats: a single-digit day padded with a space
            // ("Jan  5") and a two-digit day ("Jan 15"). Both must parse to UTC.
            string json = "{\"SN\": \"01\", \"subject\": {\"winDn\": \"CN=A\"}, \"issuer\": {\"winDn\": \"CN=B\"}, \"crlUrl\": \"\", \"signAlg\": 98, "
                + "\"pubKeyAlg\": 2, \"keyUsage\": 0, \"extKeyUsage\": [], \"notBefore\": \"Jan  5 08:00:00 2025 GMT\", "
                + "\"notAfter\": \"Jan 15 08:00:00 2025 GMT\", \"certID\": \"\", \"keyStoreName\": \"\", \"keyStoreType\": 0, "
                + "\"certContainerName\": \"\", \"certKeySpec\": 0, \"certStoreName\": \"\"}";
            CertInfo info = CertInfo.CertInfoByJson(json, "");
            Assert.Equal(new DateTime(2025, 1, 5, 8, 0, 0, DateTimeKind.Utc), info.getNotBefore().ToUniversalTime());
            Assert.Equal(new DateTime(2025, 1, 15, 8, 0, 0, DateTimeKind.Utc), info.getNotAfter().ToUniversalTime());
        }
    }
}
