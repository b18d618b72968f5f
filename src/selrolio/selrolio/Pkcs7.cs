/*
 * Wraps a base64 PKCS#7 message and, on construction, has ComBrg.parsePkcs7 describe it, keeping
 * the embedded content only when the message is signed and carries content. The verify overloads
 * check the signature through ComBrg.verify, taking the signed data either from the message or
 * from given plain bytes. On success they build a Certificate from the signer certificate in the
 * reply, so that certificate must also pass Certificate's license check. decrypt hands the whole
 * message to ComBrg.dec with the "MY" and "Address" stores.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selrolio.selrolio
{
    public class Pkcs7
    {
        private string b64Pkcs7;
        private string contentMsg;


        /// <summary>
        /// “消息结构类”
        /// </summary>
        /// <param name="b64Pkcs7">包含P7证书链、证书包等信息的base64编码字符串。</param>
        public Pkcs7(string b64Pkcs7)
        {
            JObject resultObj = JObject.Parse(ComBrg.parsePkcs7(b64Pkcs7));
            // When either flag is false, contentMsg stays null. A reply without "pkcs7Info" throws
            // here, so construction fails for input the parser cannot describe.
            if (resultObj["pkcs7Info"]["isSigned"].Value<bool>() && resultObj["pkcs7Info"]["hasContent"].Value<bool>())
            {
                this.contentMsg = resultObj["pkcs7Info"]["content"].ToString();
            }

            // Keeps the caller's string as given; the byte constructor stores its own encoding
            // instead.
            this.b64Pkcs7 = b64Pkcs7;
        }

        /// <summary>
        /// “消息结构类”
        /// </summary>
        /// <param name="binPkcs7">包含P7证书链、证书包等信息的byte[]字节数组。</param>
        public Pkcs7(byte[] binPkcs7)
        {
            string pkcs7B64 = Convert.ToBase64String(binPkcs7);
            JObject resultObj = JObject.Parse(ComBrg.parsePkcs7(pkcs7B64));

            if (resultObj["pkcs7Info"]["isSigned"].Value<bool>() && resultObj["pkcs7Info"]["hasContent"].Value<bool>())
            {
                this.contentMsg = resultObj["pkcs7Info"]["content"].ToString();
            }

            this.b64Pkcs7 = pkcs7B64;
        }

        
        /// <summary>
        /// 校验包含原文的p7
        /// </summary>
        /// <returns>成功则返回签名证书，失败则返回null。</returns>
        public Certificate verify()
        {
            // Both options take the signed content and the signer certificate from the P7 itself,
            // so this suits messages that carry their content.
            JObject parsedJson = JObject.Parse(ComBrg.verify("", false, true, 1,
                ComBrg.VERIFYOPT_CONTEXT_IN_P7 | ComBrg.VERIFYOPT_CERT_IN_P7,
                ComBrg.IO_MSG | ComBrg.IO_B64, b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));

            if (!parsedJson["verifyResult"].Value<bool>())
            {
                // A failed signature gives null rather than an exception.
                return null;
            }

            // Even after a good signature this can throw, because the Certificate constructor
            // rejects certificates that fail tcu.dnInLic.
            return new Certificate(parsedJson["b64Cert"].ToString());
        }

        /// <summary>
        /// 按原文校验p7
        /// </summary>
        /// <returns>成功则返回签名证书，失败则返回null。</returns>
        public Certificate verify(byte[] binPlain)
        {
            string plainB64 = Convert.ToBase64String(binPlain);
            JObject parsedJson =
                JObject.Parse(ComBrg.verify("", false, true, 1, ComBrg.VERIFYOPT_CERT_IN_P7,
                    ComBrg.IO_MSG | ComBrg.IO_B64, b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, plainB64));
            if (!parsedJson["verifyResult"].Value<bool>())
            {
                return null;
            }

            return new Certificate(parsedJson["b64Cert"].ToString());
        }


        /// <summary>
        /// 对当前的base64编码的p7消息解密
        /// </summary>
        /// <returns>解密后结果</returns>
        public byte[] decrypt()
        {
            List<string> keyStoreNames = new List<string>();
            keyStoreNames.Add("MY");
            keyStoreNames.Add("Address");
            // Left empty, so no certificate id is given to ComBrg.dec, unlike
            // Certificate.decryptRaw.
            List<string> certIds = new List<string>();

            JObject parsedJson = JObject.Parse(ComBrg.dec(keyStoreNames, certIds, true,  ComBrg.IO_MSG | ComBrg.IO_B64, b64Pkcs7, ComBrg.IO_MSG | ComBrg.IO_B64, "noSet"));
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        /// <summary>
        /// 获取当前的消息
        /// </summary>
        /// <returns>字符串内容</returns>
        internal string contentMessage()
        {
            // Null unless the message was both signed and carried content when constructed.
            return this.contentMsg;
        }

        /// <summary>
        /// 获取base64编码的当前p7消息结构体pkcs7。
        /// </summary>
        /// <returns>返回base64编码的当前p7消息字符串。</returns>
        public string toBase64()
        {
            return this.b64Pkcs7;
        }
    }
}
