/*
 * Holds library-wide setup and constants. config checks the license inside a JSON configuration
 * and, only when it passes, resets the verification policy. The static fields expose TcaKeyUsage
 * bits as ints for CertSet's bit masks, and TcaAlg names the algorithms that tcu maps to SDK ids.
 */
using System;
using Newtonsoft.Json.Linq;

namespace selrolio.selrolio
{
    public class TCA
    {
        /// <summary>
        /// Private, so TCA is never instantiated and only its static members are used.
        /// </summary>
        private TCA()
        {
        }

        /// <summary>
        /// 配置TCA
        /// </summary>
        /// <param name="config">配置图集</param>
        public static void config(string config)
        {
            // JObject.Parse throws on malformed JSON, and a config without "license" makes
            // ToString throw NullReferenceException before the check runs.
            if (!tcu.verifyLic(JObject.Parse(config)["license"].ToString()))
            {
                throw new Exception("verify license failed !");
            }
            // Reached only after the license passes.
            alroTor.selrolio.verifyUtil.setpolicy(null);
        }
        
        public static readonly int digitalSignature = (int) TcaKeyUsage.digitalSignature;
        public static readonly int nonRepudiation = (int) TcaKeyUsage.nonRepudiation;
        public static readonly int keyEncipherment = (int) TcaKeyUsage.keyEncipherment;
        public static readonly int dataEncipherment = (int) TcaKeyUsage.dataEncipherment;
        public static readonly int keyAgreement = (int) TcaKeyUsage.keyAgreement;
        public static readonly int keyCertSign = (int) TcaKeyUsage.keyCertSign;
        public static readonly int cRLSign= (int) TcaKeyUsage.cRLSign;
        public static readonly int encipherOnly= (int) TcaKeyUsage.encipherOnly;
        public static readonly int decipherOnly= (int) TcaKeyUsage.decipherOnly;
        public static readonly int contentCommitment= (int) TcaKeyUsage.contentCommitment;
    }

    public enum TcaAlg
    {
        SM1,
        SM4,
        DES,
        DES3,
        AES,
        RC4,
        SM2,
        RSA1024,
        RSA2048,
        SHA256,
        SHA1,
        SM3,
        MD5
    }

    public enum TcaKeyUsage
    {
        /// <summary>
        /// Single-bit flags combined with OR. decipherOnly sits at 0x8000, outside the low byte,
        /// and nonRepudiation and contentCommitment share 0x40, so a mask cannot tell those two
        /// apart.
        /// </summary>
        digitalSignature = 0x80,
        nonRepudiation = 0x40,
        keyEncipherment = 0x20,
        dataEncipherment = 0x10,
        keyAgreement = 0x8,
        keyCertSign = 0x4,
        cRLSign = 0x2,
        encipherOnly = 0x1,
        decipherOnly = 0x8000,
        contentCommitment = 0x40,
    }
}
