/*
 * Wraps one certificate as a CertInfo parsed from base64, and both constructors throw when
 * tcu.dnInLic rejects it. The accessors read CertInfo fields and convert algorithm ids, key-usage
 * numbers and extended-usage OIDs to names through tcu. Signing and decryption let ComBrg find
 * this certificate's private key by certificate id in the "MY" and "Address" stores, while
 * verification and encryption pass the certificate itself. Data goes to ComBrg as base64 and comes
 * back as JSON whose "result" field is decoded. Algorithms follow publicKeyAlg: "RSA" uses SHA1 or
 * DES3, any other name SM3 or SM4.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using static selrolio.selrolio.TCA;

namespace selrolio.selrolio
{
    public class Certificate
    {
        private CertInfo certInfo;

        /// <summary>
        /// “证书类”，实现对证书的基本操作，直接获取或间接获取算法接口
        /// </summary>
        /// <param name="b64Cert">一个base64编码的字符串</param>
        public Certificate(string b64Cert)
        {
            // Parsing happens before the license check, so a malformed certificate fails in
            // CertInfoByB64 rather than with "cert no in lic".
            certInfo = CertInfo.CertInfoByB64(b64Cert);
            if (!tcu.dnInLic(certInfo))
            {
                throw new Exception("cert no in lic");
            }
        }

        /// <summary>
        /// “证书类”，实现对证书的基本操作，直接获取或间接获取算法接口
        /// </summary>
        /// <param name="binCert">证书的字节数组。</param>
        public Certificate(byte[] binCert)
        {
            // Encodes the bytes to base64 and then follows the same path as the string
            // constructor.
            string certB64 = Convert.ToBase64String(binCert);
            certInfo = CertInfo.CertInfoByB64(certB64);
            if (!tcu.dnInLic(certInfo))
            {
                throw new Exception("cert no in lic");
            }

        }


        #region 这里都是工具方法，可以直接从证书中获取信息

        /// <summary>
        /// 获取当前证书中的证书序列号
        /// </summary>
        /// <returns>当前证书的证书序列号。</returns>
        public string serialNumber()
        {
            return certInfo.getSerialNumber();
        }

        /// <summary>
        /// 获取当前证书中的证书主题
        /// </summary>
        /// <returns>当前证书的证书主题。</returns>
        public string subject()
        {
            return certInfo.getSubject();
        }

        /// <summary>
        /// 获取当前证书中的证书颁发者
        /// </summary>
        /// <returns>当前证书的证书颁发者。</returns>
        public string issuer()
        {
            return certInfo.getIssuer();
        }

        /// <summary>
        /// 获取当前证书中的证书有效起始时间
        /// </summary>
        /// <returns>返回一个当前证书的证书有效起始时间，为C#中的DateTime类型。</returns>
        public DateTime notBefore()
        {
            return certInfo.getNotBefore();
        }

        /// <summary>
        /// 获取当前证书中的证书有效结束时间
        /// </summary>
        /// <returns>返回一个当前证书的证书有效终止时间，为C#中的DateTime类型。</returns>
        public DateTime notAfter()
        {
            return certInfo.getNotAfter();
        }

        /// <summary>
        /// 获取当前证书的证书撤销列表分发点
        /// </summary>
        /// <returns>返回当前证书的证书撤销列表分发点。如果不存在，则为null。</returns>
        public string crlUrl()
        {
            return certInfo.getCrlUrl();
        }

        /// <summary>
        /// 获取当前证书签名算法
        /// </summary>
        /// <returns>返回当前证书的签名算法，为SM3WithSM2或SHA1WithRSA其中之一。</returns>
        public string signAlg()
        {
            return tcu.convSignAlg2Str(certInfo.getSignAlg());
        }

        /// <summary>
        /// 获取当前证书公钥算法
        /// </summary>
        /// <returns>返回当前证书的公钥算法，为SM2或RSA其中之一。</returns>
        public string publicKeyAlg()
        {
            return tcu.convPubKeyAlg2Str(certInfo.getPublicKeyAlg());
        }

        /// <summary>
        /// 获取当前证书公钥位数
        /// </summary>
        /// <returns>返回当前证书的公钥位数，为256或2048其中之一。</returns>
        public int publicKeySize()
        {
            return tcu.convPubKeyAlg2Size(certInfo.getPublicKeyAlg());
        }


        /// <summary>
        /// 获取当前证书密钥用法
        /// </summary>
        /// <returns>返回当前证书的密钥用法。</returns>
        public List<string> keyUsage()
        {
            // Gives usage names; CertSet.convKeyUsageArr2Num converts them back to bits for
            // filtering.
            return tcu.convKeyUsageNum2Arr(certInfo.getKeyUsage());
        }

        /// <summary>
        /// 获取当前证书扩展密钥用法
        /// </summary>
        /// <returns>返回当前证书的扩展密钥用法。</returns>
        public List<string> extededKeyUsage()
        {
            return tcu.convExtKeyUsageOID2Name(certInfo.getExtededKeyUsage());
        }

        /// <summary>
        /// 获取当前base64编码的证书
        /// </summary>
        /// <returns>base64编码的证书。</returns>
        public string toBase64()
        {
            return certInfo.getB64Cert();
        }

        #endregion

        #region 对数据的直接操作方法（包括签名、验签、加密、解密）

        public byte[] signP7(byte[] plainData)
        {
            // Defaults includeContent to true, so the plain data is kept inside the PKCS#7 output.
            return signP7(plainData, true);
        }

        public byte[] signP7(byte[] plainData, bool includeContent)
        {
            string name = this.publicKeyAlg();
            string plainDataB64 = Convert.ToBase64String(plainData);
            // Any public-key name other than "RSA", SM2 included, selects SM3.
            TcaAlg tcaAlg = (name == "RSA" ? TcaAlg.SHA1 : TcaAlg.SM3);
            List<string> keyStoreNames = new List<string>();
            keyStoreNames.Add("MY");
            keyStoreNames.Add("Address");
            List<string> certIds = new List<string>();
            certIds.Add(certInfo.getCertId());
            // Differs from signRaw only in the flags that follow the algorithm and in passing
            // includeContent. A reply without a "result" field makes ToString throw
            // NullReferenceException.
            JObject parsedJson = JObject.Parse(ComBrg.sign(keyStoreNames, certIds, tcu.tcaAlg2SDKAlg(tcaAlg), false, true, false, includeContent, true, ComBrg.IO_MSG | ComBrg.IO_B64, plainDataB64, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        public byte[] signRaw(byte[] plainData)
        {
            string name = this.publicKeyAlg();
            string plainDataB64 = Convert.ToBase64String(plainData);
            TcaAlg tcaAlg = (name == "RSA" ? TcaAlg.SHA1 : TcaAlg.SM3);

            List<string> keyStoreNames = new List<string>();
            keyStoreNames.Add("MY");
            keyStoreNames.Add("Address");
            List<string> certIds = new List<string>();
            certIds.Add(certInfo.getCertId());

            // Same key lookup and algorithm choice as signP7, but every flag is false, so the
            // reply is the bare signature rather than a PKCS#7 message.
            JObject parsedJson = JObject.Parse(ComBrg.sign(keyStoreNames, certIds, tcu.tcaAlg2SDKAlg(tcaAlg), false, false, false, false, false, ComBrg.IO_MSG | ComBrg.IO_B64, plainDataB64, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));
            
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        public bool verifyRaw(byte[] binRawSign, byte[] plainData)
        {
            string rawSignB64 = Convert.ToBase64String(binRawSign);
            string plainDataB64 = Convert.ToBase64String(plainData);
            string name = this.publicKeyAlg();
            TcaAlg tcaAlg = (name == "RSA" ? TcaAlg.SHA1 : TcaAlg.SM3);

            // The option flags mark the certificate and plain data as supplied in the arguments,
            // unlike Pkcs7.verify, which takes them from the P7.
            JObject parsedJson = JObject.Parse(ComBrg.verify(certInfo.getB64Cert(), false, false, tcu.tcaAlg2SDKAlg(tcaAlg),
                ComBrg.VERIFYOPT_CONTEXT_IN_INPUT | ComBrg.VERIFYOPT_CERT_IN_INPUT,
                ComBrg.IO_MSG | ComBrg.IO_B64, rawSignB64, ComBrg.IO_MSG | ComBrg.IO_B64, plainDataB64));

            // Value<bool> converts the "result" token to a bool; a missing token throws.
            return parsedJson["result"].Value<bool>();
        }

        public byte[] encryptP7(byte[] plainData)
        {
            string name = this.publicKeyAlg();
            string plainDataB64 = Convert.ToBase64String(plainData);

            // RSA certificates get DES3 as the content cipher; all others get SM4.
            TcaAlg tcaAlg = (name == "RSA" ? TcaAlg.DES3 : TcaAlg.SM4);

            List<string> encCertB64 = new List<string>();
            encCertB64.Add(certInfo.getB64Cert());

            // The true flag here is the only difference from encryptRaw, which passes false.
            JObject parsedJson = JObject.Parse(ComBrg.enc(encCertB64, tcu.tcaAlg2SDKAlg(tcaAlg), true, ComBrg.IO_MSG | ComBrg.IO_B64, plainDataB64, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));

            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        public byte[] encryptRaw(byte[] plainData)
        {
            string name = this.publicKeyAlg();
            string plainDataB64 = Convert.ToBase64String(plainData);
            
            TcaAlg tcaAlg = (name == "RSA" ? TcaAlg.DES3 : TcaAlg.SM4);

            List<string> encCertB64 = new List<string>();
            encCertB64.Add(certInfo.getB64Cert());

            JObject parsedJson = JObject.Parse(ComBrg.enc(encCertB64, tcu.tcaAlg2SDKAlg(tcaAlg), false, ComBrg.IO_MSG | ComBrg.IO_B64, plainDataB64, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));
            
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        public byte[] decryptRaw(byte[] binEncData)
        {
            string encDataB64 = Convert.ToBase64String(binEncData);
            List<string> keyStoreNames = new List<string>();
            keyStoreNames.Add("MY");
            keyStoreNames.Add("Address");
            List<string> certIds = new List<string>();
            certIds.Add(certInfo.getCertId());

            // Passes this certificate's id, so the key is tied to this certificate; Pkcs7.decrypt
            // passes an empty id list instead.
            JObject parsedJson = JObject.Parse(ComBrg.dec(keyStoreNames, certIds, false, ComBrg.IO_MSG | ComBrg.IO_B64, encDataB64, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        /// <summary>   
        /// 验证证书有效性
        /// </summary>
        /// <returns>
        /// 当前始终返回false。
        /// </returns>
        public bool verify()
        {
            // Checks against local time from DateTime.Now.
            return verify(DateTime.Now);
        }
        /// <summary>
        /// 验证输入日期内证书的有效性
        /// </summary>
        /// <param name="date">验证某一日期的证书有效性</param>
        /// <returns>当前始终返回false。</returns>
        public bool verify(DateTime date)
        {
            return false;
        }

        #endregion

        /// <summary>
        /// 获取某一证书的证书结构体CertInfo
        /// </summary>
        /// <returns>返回当前证书的证书结构体CertInfo。</returns>
        internal CertInfo getCertInfo()
        {
            // Internal, so only this assembly's code, such as CertStore and CertSet, reads key
            // store name, type and algorithm ids from it.
            return certInfo;
        }
    }
}
