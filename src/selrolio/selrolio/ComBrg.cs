/*
 * Bridges to a COM certificate component through one static instance created with the type. Each
 * public method writes its arguments as a flat JSON object into a StringWriter and passes that
 * text with a route name to callCom. The component's reply text comes back unchanged, except in
 * listCert, listKeyStore and genCsr, which parse the reply and return extracted values. Input and
 * output kinds are given as bit flags: a channel flag from the low group is ORed with a format
 * flag from the high group.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using TopCertKitLib;

namespace selrolio.selrolio {
    class ComBrg {
        /** CS4DOT_COPY_BEGIN **/
        public static readonly int IO_MSG = 0x0001;//message
        public static readonly int IO_FILE = 0x0002;//file path
        public static readonly int IO_SELFILE = 0x0004;//have select file dialog

        public static readonly int IO_BIN = 0x10000;//binary data
        public static readonly int IO_B64 = 0x20000;//base64 format string
        public static readonly int IO_HEX = 0x40000;//hexadecimal format string
        public static readonly int IO_U8 = 0x80000;//UTF8 format string

        /// <summary>
        /// These flags form the verifyOpt argument of verify and say where the signed content and
        /// the signer certificate are found. For example, VERIFYOPT_CONTEXT_IN_INPUT |
        /// VERIFYOPT_CERT_IN_P7 is 0x0002 | 0x0010 = 0x0012.
        /// </summary>
        public static readonly int VERIFYOPT_CONTEXT_IN_P7 = 0x0001;//the original data is in P7
        public static readonly int VERIFYOPT_CONTEXT_IN_INPUT = 0x0002;//the original data is only in input
        public static readonly int VERIFYOPT_CERT_IN_P7 = 0x0010;//the certificate is only in P7
        public static readonly int VERIFYOPT_CERT_IN_INPUT = 0x0020;//the certificate is only in input
        /** CS4DOT_COPY_END **/


        private static readonly TopCertKitCtlClass topCertKitCom = new TopCertKitCtlClass();

        /// <summary>
        /// Private so that the class is used only through its static members.
        /// </summary>
        private ComBrg() {
        }

        /// <summary>
        /// Prefixes "/" to the route, so "rand/rand" is sent as "/rand/rand". The JSON parameters
        /// go as text, and the reply string is returned exactly as the component gives it.
        /// </summary>
        private static string callCom(string req, string paramJson) {
            return topCertKitCom.reqHdl("/" + req, paramJson);
        }

        /// <summary>
        /// Sends {"byteLen": byteLen} and returns the raw reply. Its layout is left for the caller
        /// to parse.
        /// </summary>
        public static string random(int byteLen) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeInt(jw, "byteLen", byteLen);
            jw.WriteEndObject();
            // Flushing pushes any text still held by the JSON writer into the StringWriter before
            // its buffer is read below. Every builder in this class follows the same end, flush,
            // read order.
            jw.Flush();
            return callCom("rand/rand", sw.GetStringBuilder().ToString());
        }

        //algId 对称算法
        //isEnc 加密/解密
        //outType 输出方式,1是字符串,2是文件,16是二进制
        //outParam base64编码后的数据
        public static string symm(string key, string iv, int algId, int inType, string inParam, int outType, string outParam, bool isEnc) {
            // Key and IV are forwarded as the caller gives them, under the names b64Key and b64IV.
            // isEnc picks the direction, so one route serves both encryption and decryption.
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeBoolean(jw, "isEnc", isEnc);
            writeStr(jw, "b64Key", key);
            writeStr(jw, "b64IV", iv);
            writeInt(jw, "symmAlg", algId);

            // inType and outType are IO_ flag combinations. inParam and outParam hold the data, or
            // the file paths, that those flags describe.
            writeInt(jw, "inType", inType);
            writeStr(jw, "inParam", inParam);
            writeInt(jw, "outType", outType);
            writeStr(jw, "outParam", outParam);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("symm/symm", sw.GetStringBuilder().ToString());
        }

        //解析证书
        //b64Cert base64编码后的证书内容
        public static string parseCert(string b64Cert) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            //读取证书
            List<string> certStoreNameArr = new List<string>();
            // Every parse request carries the same two store names, "MY" and "Address", whatever
            // certificate is passed.
            certStoreNameArr.Add("MY");
            certStoreNameArr.Add("Address");
            writeStrArr(jw, "certStoreNameArr", certStoreNameArr);
            writeStr(jw, "b64Cert", b64Cert);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Certificate/parseCert", sw.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Asks for one store's certificates with base64 included. It then builds one Certificate
        /// per entry of the reply's "certArr", in reply order.
        /// </summary>
        public static List<Certificate> listCert(string storeName) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStr(jw, "certStoreName", storeName);
            writeBoolean(jw, "needB64", true);
            jw.WriteEndObject();
            jw.Flush();

            string res = callCom("CertStore/listCerts", sw.GetStringBuilder().ToString());
            JObject jo = JObject.Parse(res);
            // First is null for an empty array, so the loop is skipped and an empty list is
            // returned. A reply without "certArr" throws here instead.
            JToken jt = jo["certArr"].First;
            List<Certificate> certList = new List<Certificate>();
            while (jt != null) {
                // Each entry is turned back into text and parsed as its own object. An entry that
                // is not a JSON object, or that lacks "b64", makes the whole call throw.
                JObject jo2 = JObject.Parse(jt.ToString());
                string b64 = jo2["b64"].ToString();
                Certificate cert = new Certificate(b64);
                certList.Add(cert);
                jt = jt.Next;
            }
            return certList;
        }

        /// <summary>
        /// Returns key store names mapped to their numeric types. Dictionary.Add throws
        /// ArgumentException if the reply lists the same name twice.
        /// </summary>
        public static Dictionary<string, int> listKeyStore() {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            // The request carries a fixed mode of 1. No other mode can be chosen through this
            // method.
            writeInt(jw, "mode", 1);
            jw.WriteEndObject();
            jw.Flush();

            string res = callCom("KeyStore/listKeyStore", sw.GetStringBuilder().ToString());
            JObject jo = JObject.Parse(res);
            JToken jt = jo["keyStoreArr"].First;
            Dictionary<string, int> ksList = new Dictionary<string, int>();
            while (jt != null) {
                JObject jo2 = JObject.Parse(jt.ToString());
                ksList.Add(jo2["name"].ToString(), jo2["type"].Value<int>());
                jt = jt.Next;
            }
            return ksList;
        }

        //subject 主题
        //provName 密钥库名称
        //provType 密钥库类型
        //containerName 容器名称
        //keySpec 密钥规格
        //keyAlg 密钥算法
        //hashAlg
        public static string genCsr(string subject, string provName, int provType, string containerName, int keySpec, int keyAlg, int hashAlg) {
            // Sends the subject and key store location with the algorithm ids. The fixed values
            // mode 1 and "opation" 1 are added to every request.
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeInt(jw, "mode", 1);
            writeStr(jw, "subject", subject);
            writeStr(jw, "provName", provName);
            writeInt(jw, "provType", provType);
            writeStr(jw, "containerName", containerName);
            writeInt(jw, "keySpec", keySpec);
            writeInt(jw, "keyAlg", keyAlg);
            writeInt(jw, "hashAlg", hashAlg);
            writeInt(jw, "opation", 1);
            jw.WriteEndObject();
            jw.Flush();

            string res = callCom("Csr/genCsr", sw.GetStringBuilder().ToString());
            JObject jo = JObject.Parse(res);
            // Only the base64 string at "cerInfo" → "b64" is returned. If either level is missing
            // from the reply, the method throws.
            return jo["cerInfo"]["b64"].ToString();
        }

        public static string parsePkcs7(string b64Pkcs7) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            // The input is declared as a base64 message string: 0x0001 | 0x20000 = 0x20001.
            writeInt(jw, "inType", ComBrg.IO_MSG | ComBrg.IO_B64);
            writeStr(jw, "inParam", b64Pkcs7);
            // Requests certificates and content in the reply, with "b64" set to false. The reply
            // is returned unparsed.
            writeBoolean(jw, "certs", true);
            writeBoolean(jw, "content", true);
            writeBoolean(jw, "b64", false);
            jw.WriteEndObject();
            jw.Flush();

            return callCom("Pkcs7/parsePkcs7", sw.GetStringBuilder().ToString());
        }

        //原文类型为IO_B64/IO_U8时,输出方式要求是IO_B64/IO_U8
        public static string sign(List<string> certStoreNameArr, List<string> certIdArr, int hashAlg, bool signHash, bool signP7, bool needAttr, bool incCtx, bool incCert, int inType, string inParam, int outType, string outParam) {
            // The store names and certificate ids go as two separate arrays. The boolean options
            // map one-to-one to the bSignHash, bSignP7, bAttr, bIncCtx and bIncCert fields.
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStrArr(jw, "certStore", certStoreNameArr);
            writeStrArr(jw, "certIDArr", certIdArr);
            writeInt(jw, "hash", hashAlg);
            writeBoolean(jw, "bSignHash", signHash);
            writeBoolean(jw, "bSignP7", signP7);
            writeBoolean(jw, "bAttr", needAttr);
            writeBoolean(jw, "bIncCtx", incCtx);
            writeBoolean(jw, "bIncCert", incCert);
            writeInt(jw, "inType", inType);
            writeStr(jw, "inParam", inParam);
            writeInt(jw, "outType", outType);
            writeStr(jw, "outParam", outParam);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Sign/sign", sw.GetStringBuilder().ToString());
        }

        //IO_BIN原文为base64格式时,只能p7验签
        public static string verify(string b64Cert, bool isHashSign, bool isP7, int hashAlg, int verifyOpt, int signInType, string signInParam, int plainInType, string plainInParam) {
            // isP7 is sent under the key "isPkcs7". verifyOpt should be built from the VERIFYOPT_
            // flags. The signature and the plain data each carry their own IO_ type, so they can
            // come from different channels.
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStr(jw, "b64Cert", b64Cert);
            writeBoolean(jw, "isHashSign", isHashSign);
            writeBoolean(jw, "isPkcs7", isP7);
            writeInt(jw, "hash", hashAlg);
            writeInt(jw, "verifyOption", verifyOpt);
            writeInt(jw, "signInType", signInType);
            writeStr(jw, "signInParam", signInParam);
            writeInt(jw, "plainInType", plainInType);
            writeStr(jw, "plainInParam", plainInParam);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Verify/verify", sw.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Each recipient certificate is given as a base64 string in "certArr". encP7 picks the
        /// PKCS#7 form through "bEncP7".
        /// </summary>
        public static string enc(List<string> b64CertArr, int symmAlg, bool encP7, int inType, string inParam, int outType, string outParam) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStrArr(jw, "certArr", b64CertArr);
            writeInt(jw, "symmAlg", symmAlg);
            writeBoolean(jw, "bEncP7", encP7);
            writeInt(jw, "inType", inType);
            writeStr(jw, "inParam", inParam);
            writeInt(jw, "outType", outType);
            writeStr(jw, "outParam", outParam);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Enc/enc", sw.GetStringBuilder().ToString());
        }

        //IO_BIN 且是base64格式时,P7解密成功时传downSelfFile,IO_SELFILE|IO_FILE
        public static string dec(List<string> certStoreNameArr, List<string> certIdArr, bool isP7, int inType, string inParam, int outType, string outParam) {
            // Uses the same store name and certificate id arrays as sign to pick the decrypting
            // certificate. isP7 is sent as "bIsP7".
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStrArr(jw, "certStore", certStoreNameArr);
            writeStrArr(jw, "certIDArr", certIdArr);
            writeBoolean(jw, "bIsP7", isP7);
            writeInt(jw, "inType", inType);
            writeStr(jw, "inParam", inParam);
            writeInt(jw, "outType", outType);
            writeStr(jw, "outParam", outParam);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Dec/dec", sw.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Sends the certificate and the CA certificate as base64. The component's verdict comes
        /// back as raw JSON text.
        /// </summary>
        public static string verifyCert(string b64Cert, string b64CaCert) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStr(jw, "b64Cert", b64Cert);
            writeStr(jw, "b64CaCert", b64CaCert);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("VerifyCert/verifyCert", sw.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Same request shape as verifyCert, but the first field carries a CRL under "b64Crl".
        /// </summary>
        public static string verifyCrl(string b64Crl, string b64CaCert) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStr(jw, "b64Crl", b64Crl);
            writeStr(jw, "b64CaCert", b64CaCert);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("VerifyCrl/verifyCrl", sw.GetStringBuilder().ToString());
        }

        /// <summary>
        /// Sends the base64 CRL to the "Crl/parse" route and returns the reply as is.
        /// </summary>
        public static string parseCrl(string b64Crl) {
            StringWriter sw = new StringWriter();
            JsonWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();
            writeStr(jw, "b64Crl", b64Crl);
            jw.WriteEndObject();
            jw.Flush();
            return callCom("Crl/parse", sw.GetStringBuilder().ToString());
        }

        #region json生成方法
        /// <summary>
        /// Writes the key and then a JSON array of the strings in list order. An empty list gives
        /// []. A null list makes the foreach throw NullReferenceException before the array is
        /// closed.
        /// </summary>
        static void writeStrArr(JsonWriter jw, string keyName, List<string> strArr) {
            jw.WritePropertyName(keyName);
            jw.WriteStartArray();
            foreach (string s in strArr) {
                jw.WriteValue(s);
            }
            jw.WriteEndArray();
        }
        /// <summary>
        /// A null value is written as JSON null, not as an empty string. The key is still present
        /// in the request.
        /// </summary>
        static void writeStr(JsonWriter jw, string keyName, string value) {
            jw.WritePropertyName(keyName);
            jw.WriteValue(value);
        }
        /// <summary>
        /// Written as a JSON number, so flag values such as 0x20001 appear in decimal.
        /// </summary>
        static void writeInt(JsonWriter jw, string keyName, int value) {
            jw.WritePropertyName(keyName);
            jw.WriteValue(value);
        }
        /// <summary>
        /// Written as a JSON true or false literal.
        /// </summary>
        static void writeBoolean(JsonWriter jw, string keyName, bool value) {
            jw.WritePropertyName(keyName);
            jw.WriteValue(value);
        }
        #endregion
    }
}
