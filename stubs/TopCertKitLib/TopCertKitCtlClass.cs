// Stand-in for the TopCertKit COM control (TopCertKitLib.TopCertKitCtlClass), which can't be had here.
// It answers ComBrg's requests and does the crypto for real with BouncyCastle over a store folder
// named by the environment variable TOPCERTKIT_STORE, read at each request:
//   <store>/<certStoreName>/<keyStoreName>/<container>.pfx  a certificate with its private key (PKCS#12, empty password)
//   <store>/<certStoreName>/<name>.cer                       a certificate without key (DER or PEM)
// certStoreName is MY or Address; every key store folder has type 1. A certificate's certID is its SHA-1 thumbprint.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace TopCertKitLib {
    public class TopCertKitCtlClass {
        private const int IO_FILE = 0x0002, IO_B64 = 0x20000;
        private const int VERIFYOPT_CONTEXT_IN_P7 = 0x0001;
        private const int KEY_STORE_TYPE = 1;
        private static readonly string[] CERT_STORES = { "MY", "Address" };
        private static readonly Dictionary<int, string> SYMM = new Dictionary<int, string> {
            { 65, "SM4" }, { 67, "DES" }, { 68, "DESEDE" }, { 69, "AES" }, { 70, "RC4" } };
        private static readonly SecureRandom rnd = new SecureRandom();

        private class Entry {
            public string certStore = "", keyStore = "", container = "";
            public X509Certificate cert;
            public AsymmetricKeyParameter key;
        }

        public string reqHdl(string path, string json) {
            try {
                return handle(path, JObject.Parse(json));
            } catch (Exception e) {
                throw new Exception(path + " failed: " + e.Message, e);
            }
        }

        private static string handle(string path, JObject req) {
            switch (path) {
                case "/KeyStore/listKeyStore":
                    return new JObject { ["keyStoreArr"] = new JArray(CERT_STORES.Select(storeDir).Where(Directory.Exists)
                        .SelectMany(Directory.GetDirectories).Select(Path.GetFileName).Distinct()
                        .Select(n => new JObject { ["name"] = n, ["type"] = KEY_STORE_TYPE })) }.ToString();
                case "/CertStore/listCerts":
                    return new JObject { ["certArr"] = new JArray(entries(new[] { (string)req["certStoreName"] })
                        .Select(e => new JObject { ["b64"] = Convert.ToBase64String(e.cert.GetEncoded()) })) }.ToString();
                case "/Certificate/parseCert":
                    return new JObject { ["certInfo"] = parseCert((string)req["b64Cert"], req["certStoreNameArr"]) }.ToString();
                case "/Sign/sign":
                    return sign(req);
                case "/Verify/verify":
                    return verify(req);
                case "/Enc/enc": {
                    byte[] data = input(req, "inType", "inParam");
                    List<X509Certificate> certs = req["certArr"].Select(c => readCert((string)c)).ToList();
                    if (!(bool)req["bEncP7"]) {
                        return output(req, rawCipher(true, certs[0].GetPublicKey(), data));
                    }
                    CmsEnvelopedDataGenerator gen = new CmsEnvelopedDataGenerator();
                    try {
                        certs.ForEach(gen.AddKeyTransRecipient);
                        return output(req, gen.Generate(new CmsProcessableByteArray(data), new DerObjectIdentifier(cmsCipher((int)req["symmAlg"]))).GetEncoded());
                    } catch (Exception e) when (certs.Any(c => !(c.GetPublicKey() is RsaKeyParameters))) {
                        throw new Exception("BouncyCastle's CMS can't carry SM2 key transport: " + e.Message, e);
                    }
                }
                case "/Dec/dec": {
                    byte[] data = input(req, "inType", "inParam");
                    if (!(bool)req["bIsP7"]) {
                        return output(req, rawCipher(false, withKey(req).key, data));
                    }
                    List<Entry> stored = entries(certStores(req)).Where(e => e.key != null).ToList();
                    foreach (RecipientInformation ri in new CmsEnvelopedData(data).GetRecipientInfos().GetRecipients()) {
                        Entry e = stored.FirstOrDefault(s => ri.RecipientID.Match(s.cert));
                        if (e != null) {
                            return output(req, ri.GetContent(e.key));
                        }
                    }
                    throw new Exception("no stored key for any recipient");
                }
                case "/Pkcs7/parsePkcs7": {
                    ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(input(req, "inType", "inParam")));
                    bool signed = CmsObjectIdentifiers.SignedData.Equals(ci.ContentType);
                    Asn1Encodable content = signed ? SignedData.GetInstance(ci.Content).EncapContentInfo.Content : null;
                    byte[] bytes = content == null ? new byte[0] : Asn1OctetString.GetInstance(content).GetOctets();
                    return new JObject { ["pkcs7Info"] = new JObject { ["isSigned"] = signed, ["hasContent"] = content != null,
                        ["content"] = (bool)req["b64"] ? Convert.ToBase64String(bytes) : Encoding.UTF8.GetString(bytes) } }.ToString();
                }
                case "/rand/rand":
                    return result(Convert.ToBase64String(SecureRandom.GetNextBytes(rnd, (int)req["byteLen"])));
                case "/symm/symm": {
                    if (!SYMM.TryGetValue((int)req["symmAlg"], out string alg)) {
                        throw new Exception("unknown symmetric algorithm " + req["symmAlg"]);
                    }
                    KeyParameter key = ParameterUtilities.CreateKeyParameter(alg, Convert.FromBase64String((string)req["b64Key"]));
                    IBufferedCipher cipher = CipherUtilities.GetCipher(alg == "RC4" ? alg : alg + "/CBC/PKCS7PADDING");
                    cipher.Init((bool)req["isEnc"], alg == "RC4" ? key : new ParametersWithIV(key, Convert.FromBase64String((string)req["b64IV"])));
                    return output(req, cipher.DoFinal(input(req, "inType", "inParam")));
                }
                default:
                    throw new Exception("route not supported by the stand-in");
            }
        }

        private static JObject parseCert(string b64Cert, JToken certStoreNameArr) {
            X509Certificate cert = readCert(b64Cert);
            Entry at = entries(certStoreNameArr.Select(s => (string)s)).Where(e => e.cert.Equals(cert))
                .OrderBy(e => e.key == null).FirstOrDefault() ?? new Entry();
            bool[] ku = cert.GetKeyUsage();
            int keyUsage = 0;
            for (int i = 0; ku != null && i < ku.Length && i < 9; i++) {
                keyUsage |= ku[i] ? (i < 8 ? 0x80 >> i : 0x8000) : 0;
            }
            return new JObject {
                ["SN"] = cert.SerialNumber.ToString(16).ToUpperInvariant(),
                ["subject"] = new JObject { ["winDn"] = winDn(cert.SubjectDN) },
                ["issuer"] = new JObject { ["winDn"] = winDn(cert.IssuerDN) },
                ["crlUrl"] = crlUrl(cert),
                ["signAlg"] = cert.SigAlgOid == "1.2.840.113549.1.1.5" ? 98 : cert.SigAlgOid == GMObjectIdentifiers.sm2sign_with_sm3.Id ? 81 : 0,
                ["pubKeyAlg"] = pubKeyAlg(cert.GetPublicKey()),
                ["keyUsage"] = keyUsage,
                ["extKeyUsage"] = new JArray((cert.GetExtendedKeyUsage() ?? new List<DerObjectIdentifier>()).Select(o => o.Id)),
                ["notBefore"] = gmt(cert.NotBefore),
                ["notAfter"] = gmt(cert.NotAfter),
                ["certID"] = certId(cert),
                ["keyStoreName"] = at.keyStore,
                ["keyStoreType"] = at.keyStore == "" ? 0 : KEY_STORE_TYPE,
                ["certContainerName"] = at.container,
                ["certKeySpec"] = at.key == null ? 0 : 1,
                ["certStoreName"] = at.certStore };
        }

        private static string sign(JObject req) {
            Entry e = withKey(req);
            byte[] data = input(req, "inType", "inParam");
            string alg = sigAlg(req, e.key);
            if (!(bool)req["bSignP7"]) {
                ISigner signer = SignerUtilities.GetSigner(alg);
                signer.Init(true, e.key);
                signer.BlockUpdate(data, 0, data.Length);
                return output(req, signer.GenerateSignature());
            }
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            gen.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().SetDirectSignature(!(bool)req["bAttr"])
                .Build(new Asn1SignatureFactory(alg, e.key), e.cert));
            if ((bool)req["bIncCert"]) {
                gen.AddCertificates(CollectionUtilities.CreateStore(new[] { e.cert }));
            }
            return output(req, gen.Generate(new CmsProcessableByteArray(data), (bool)req["bIncCtx"]).GetEncoded());
        }

        private static string verify(JObject req) {
            byte[] sig = input(req, "signInType", "signInParam");
            if (!(bool)req["isPkcs7"]) {
                AsymmetricKeyParameter pub = readCert((string)req["b64Cert"]).GetPublicKey();
                byte[] data = input(req, "plainInType", "plainInParam");
                ISigner signer = SignerUtilities.GetSigner(sigAlg(req, pub));
                signer.Init(false, pub);
                signer.BlockUpdate(data, 0, data.Length);
                return result(signer.VerifySignature(sig));
            }
            CmsSignedData sd = ((int)req["verifyOption"] & VERIFYOPT_CONTEXT_IN_P7) != 0 ? new CmsSignedData(sig)
                : new CmsSignedData(new CmsProcessableByteArray(input(req, "plainInType", "plainInParam")), sig);
            SignerInformation si = sd.GetSignerInfos().GetSigners().First();
            X509Certificate cert = sd.GetCertificates().EnumerateMatches(si.SignerID).FirstOrDefault()
                ?? throw new Exception("the signer's certificate is not in the P7");
            bool ok;
            try {
                ok = si.Verify(cert);
            } catch (CmsException) {
                ok = false;
            }
            return new JObject { ["verifyResult"] = ok, ["b64Cert"] = Convert.ToBase64String(cert.GetEncoded()) }.ToString();
        }

        private static byte[] rawCipher(bool enc, AsymmetricKeyParameter key, byte[] data) {
            ICipherParameters param = enc ? new ParametersWithRandom(key, rnd) : (ICipherParameters)key;
            if (key is RsaKeyParameters) {
                Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
                rsa.Init(enc, param);
                return rsa.ProcessBlock(data, 0, data.Length);
            }
            SM2Engine sm2 = new SM2Engine();
            sm2.Init(enc, param);
            return sm2.ProcessBlock(data, 0, data.Length);
        }

        private static string cmsCipher(int symmAlg) {
            switch (symmAlg) {
                case 68: return CmsEnvelopedGenerator.DesEde3Cbc;
                case 69: return CmsEnvelopedGenerator.Aes128Cbc;
                default: throw new Exception("no CMS cipher for symmetric algorithm " + symmAlg);
            }
        }

        private static string sigAlg(JObject req, AsymmetricKeyParameter key) {
            int hash = (int)req["hash"];
            if (hash != 49 && hash != 33) {
                throw new Exception("unknown hash algorithm " + hash);
            }
            return (hash == 49 ? "SHA1" : "SM3") + "WITH" + (key is RsaKeyParameters ? "RSA" : "SM2");
        }

        private static int pubKeyAlg(AsymmetricKeyParameter key) {
            if (key is RsaKeyParameters rsa) {
                int bits = rsa.Modulus.BitLength;
                return bits == 1024 ? 1 : bits == 2048 ? 2 : bits == 4096 ? 3 : 16;
            }
            return key is ECPublicKeyParameters ec && GMObjectIdentifiers.sm2p256v1.Equals(ec.PublicKeyParamSet) ? 17 : 0;
        }

        private static string winDn(X509Name name) {
            IList<DerObjectIdentifier> oids = name.GetOidList();
            IList<string> values = name.GetValueList();
            return string.Join(", ", Enumerable.Range(0, oids.Count).Reverse().Select(i =>
                (X509Name.DefaultSymbols.TryGetValue(oids[i], out string s) ? s : oids[i].Id) + "=" + values[i]));
        }

        private static string crlUrl(X509Certificate cert) {
            CrlDistPoint dps = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(cert, X509Extensions.CrlDistributionPoints));
            foreach (DistributionPoint dp in dps?.GetDistributionPoints() ?? new DistributionPoint[0]) {
                if (dp.DistributionPointName?.Type != DistributionPointName.FullName) {
                    continue;
                }
                foreach (GeneralName gn in GeneralNames.GetInstance(dp.DistributionPointName.Name).GetNames()) {
                    if (gn.TagNo == GeneralName.UniformResourceIdentifier) {
                        return gn.Name.ToString();
                    }
                }
            }
            return "";
        }

        // the control's form: "Jan  5 08:00:00 2025 GMT"
        private static string gmt(DateTime utc) {
            return utc.ToString("MMM ", CultureInfo.InvariantCulture) + utc.Day.ToString().PadLeft(2)
                + utc.ToString(" HH:mm:ss yyyy 'GMT'", CultureInfo.InvariantCulture);
        }

        private static string certId(X509Certificate cert) {
            return Hex.ToHexString(DigestUtilities.CalculateDigest("SHA1", cert.GetEncoded())).ToUpperInvariant();
        }

        private static X509Certificate readCert(string b64) {
            return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(b64))
                ?? throw new Exception("not a certificate");
        }

        private static string storeDir(string certStore) {
            string root = Environment.GetEnvironmentVariable("TOPCERTKIT_STORE");
            if (string.IsNullOrEmpty(root)) {
                throw new Exception("TOPCERTKIT_STORE is not set");
            }
            return Path.Combine(root, certStore);
        }

        private static IEnumerable<string> certStores(JObject req) {
            return req["certStore"].Select(s => (string)s);
        }

        private static List<Entry> entries(IEnumerable<string> certStoreNames) {
            List<Entry> list = new List<Entry>();
            foreach (string certStore in certStoreNames) {
                string dir = storeDir(certStore);
                if (!Directory.Exists(dir)) {
                    continue;
                }
                foreach (string f in Directory.GetFiles(dir, "*.cer").OrderBy(f => f)) {
                    list.Add(new Entry { certStore = certStore, cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(f)) });
                }
                foreach (string f in Directory.GetDirectories(dir).SelectMany(ks => Directory.GetFiles(ks, "*.pfx")).OrderBy(f => f)) {
                    Pkcs12Store p12 = new Pkcs12StoreBuilder().Build();
                    using (Stream s = File.OpenRead(f)) {
                        p12.Load(s, new char[0]);
                    }
                    string alias = p12.Aliases.First(p12.IsKeyEntry);
                    list.Add(new Entry { certStore = certStore, keyStore = Path.GetFileName(Path.GetDirectoryName(f)),
                        container = Path.GetFileNameWithoutExtension(f), cert = p12.GetCertificate(alias).Certificate, key = p12.GetKey(alias).Key });
                }
            }
            return list;
        }

        private static Entry withKey(JObject req) {
            string id = (string)req["certIDArr"][0];
            return entries(certStores(req)).FirstOrDefault(e => e.key != null && certId(e.cert) == id)
                ?? throw new Exception("no certificate with a private key has certID " + id);
        }

        private static byte[] input(JObject req, string typeKey, string paramKey) {
            string param = (string)req[paramKey];
            if (((int)req[typeKey] & IO_FILE) == 0) {
                return Convert.FromBase64String(param);
            }
            return ((int)req[typeKey] & IO_B64) != 0 ? Convert.FromBase64String(File.ReadAllText(param)) : File.ReadAllBytes(param);
        }

        private static string output(JObject req, byte[] data) {
            int type = (int)req["outType"];
            if ((type & IO_FILE) == 0) {
                return result(Convert.ToBase64String(data));
            }
            if ((type & IO_B64) != 0) {
                File.WriteAllText((string)req["outParam"], Convert.ToBase64String(data));
            } else {
                File.WriteAllBytes((string)req["outParam"], data);
            }
            return "{}";
        }

        private static string result(JToken value) {
            return new JObject { ["result"] = value }.ToString();
        }
    }
}
