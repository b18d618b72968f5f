/*
 * Holds the parsed fields of one certificate. Instances come only from the two static factories.
 * CertInfoByB64 sends the base64 certificate to ComBrg.parseCert, takes the "certInfo" object from
 * the reply, and hands it with the original base64 to CertInfoByJson. CertInfoByJson copies each
 * JSON field into a private field. After construction, values are read only through getter
 * methods; there are no setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace selrolio.selrolio {
    class CertInfo {
        private string serialNumber;

        private string subject;

        private string issuer;

        private string crlUrl;

        private int signAlg;

        private int publicKeyAlg;

        private int keyUsage;

        private List<string> extededKeyUsage;

        private DateTime notBefore;

        private DateTime notAfter;

        private string b64Cert;

        private string certId;

        private string _keyStoreName;

        private int _keyStoreType;

        private string _keyStoreContainer;

        private int _keySpec;

        private string _certStoreName;

        /// <summary>
        /// Private so that objects are built only by the factories, which fill every field.
        /// </summary>
        private CertInfo() {
        }

        /// <summary>
        /// Every key read here must exist. A missing key gives a null token, and ToString or
        /// Value&lt;int&gt; on it throws, so a partial JSON object cannot produce a CertInfo.
        /// </summary>
        public static CertInfo CertInfoByJson(string jsonCertInfo, string b64Cert) {
            JObject jo = JObject.Parse(jsonCertInfo);
            CertInfo certInfo = new CertInfo();
            certInfo.serialNumber = jo["SN"].ToString();
            // Subject and issuer are taken from the nested "winDn" member of their objects, not
            // from the objects themselves.
            certInfo.subject = jo["subject"]["winDn"].ToString();
            certInfo.issuer = jo["issuer"]["winDn"].ToString();
            certInfo.crlUrl = jo["crlUrl"].ToString();
            certInfo.signAlg = jo["signAlg"].Value<int>();
            certInfo.publicKeyAlg = jo["pubKeyAlg"].Value<int>();
            certInfo.keyUsage = jo["keyUsage"].Value<int>();

            // The extended key usages are kept as the raw strings of the JSON array.
            // tcu.convExtKeyUsageOID2Name can later turn them into names.
            certInfo.extededKeyUsage = tcu.jsonArr2List(jo["extKeyUsage"]);

            // A fixed en-US culture lets the English month abbreviations parse no matter what the
            // machine's culture is.
            CultureInfo cultureinfo = CultureInfo.CreateSpecificCulture("en-US");
            // A double space in the text means the day is space-padded, so the pattern with "MMM
            // d" is used. Otherwise a two-digit day is expected with "MMM dd". If the text fits
            // neither pattern, ParseExact throws FormatException.
            string dtFormat = jo["notBefore"].ToString().IndexOf("  ") != -1 ? "MMM  d HH:mm:ss yyyy 'GMT'" : "MMM dd HH:mm:ss yyyy 'GMT'";
            // The parsed value has an unspecified kind, so ToLocalTime treats it as UTC and shifts
            // it by the local offset. The GMT suffix is matched only as literal text.
            certInfo.notBefore = DateTime.ParseExact(jo["notBefore"].ToString(), dtFormat, cultureinfo).ToLocalTime();
            dtFormat = jo["notAfter"].ToString().IndexOf("  ") != -1 ? "MMM  d HH:mm:ss yyyy 'GMT'" : "MMM dd HH:mm:ss yyyy 'GMT'";
            certInfo.notAfter = DateTime.ParseExact(jo["notAfter"].ToString(), dtFormat, cultureinfo).ToLocalTime();

            // The base64 passed in is stored as given, not taken from the JSON.
            certInfo.b64Cert = b64Cert;
            certInfo.certId = jo["certID"].ToString();

            certInfo._keyStoreName = jo["keyStoreName"].ToString();
            certInfo._keyStoreType = jo["keyStoreType"].Value<int>();
            certInfo._keyStoreContainer = jo["certContainerName"].ToString();
            certInfo._keySpec = jo["certKeySpec"].Value<int>();
            certInfo._certStoreName = jo["certStoreName"].ToString();
            return certInfo;
        }

        /// <summary>
        /// The reply must be JSON with a "certInfo" member. Its text is re-parsed by
        /// CertInfoByJson.
        /// </summary>
        public static CertInfo CertInfoByB64(string b64Cert) {
            string res = ComBrg.parseCert(b64Cert);
            JObject jo = JObject.Parse(res);
            string jsonCertInfo = jo["certInfo"].ToString();
            return CertInfoByJson(jsonCertInfo, b64Cert);
        }

        public string getSerialNumber() {
            return serialNumber;
        }

        public string getSubject() {
            return subject;
        }

        public string getIssuer() {
            return issuer;
        }

        public string getCrlUrl() {
            return crlUrl;
        }

        public int getSignAlg() {
            return signAlg;
        }

        public int getPublicKeyAlg() {
            return publicKeyAlg;
        }

        public int getKeyUsage() {
            return keyUsage;
        }

        /// <summary>
        /// Returns the stored list object itself, so changes a caller makes to it are seen by this
        /// instance.
        /// </summary>
        public List<string> getExtededKeyUsage() {
            return extededKeyUsage;
        }

        public DateTime getNotBefore() {
            return notBefore;
        }

        public DateTime getNotAfter() {
            return notAfter;
        }

        public String getB64Cert() {
            return b64Cert;
        }

        public string getCertId() {
            return certId;
        }

        public string getKeyStoreName() {
            return _keyStoreName;
        }

        public int getKeyStoreType() {
            return _keyStoreType;
        }

        public string getKeyStoreContainer() {
            return _keyStoreContainer;
        }

        public int getKeySpec() {
            return _keySpec;
        }

        public string getCertStoreName() {
            return _certStoreName;
        }
    }
}
