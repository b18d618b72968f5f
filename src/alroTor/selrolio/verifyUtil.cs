using System;
using System.Collections.Generic;
using selrolio.selrolio;

namespace alroTor.selrolio {
    /// <summary>
    /// All state is static, so every caller shares one CRL URL and policy.
    /// </summary>
    class verifyUtil {

        //the CRL URL (inclued Base CRL URL and Delta CRL URL)
        private static string crlurl;

        //the policy of update CRL list
        private static List<int> policy;

        private static CrlInfo crlInfo;

        private static CertInfo caCertInfo;

        /// <summary>
        /// Private so the class is used only through its static methods.
        /// </summary>
        private verifyUtil() {
        }

        public static void setcrlurl(String crlurl) {
            verifyUtil.crlurl = crlurl;
        }
        /**
         * set CRL Update Policy
         * (0)开机即下载/读取本地; (1)每次验证远程下载； (2)直接读取本地
         * @param policy
         */
        public static void setpolicy(List<int> policy) {
            verifyUtil.policy = policy;
        }

        public static void setcacert(String b64CaCert) {
        }

        public static bool verifyCert(Certificate cert) {
            cert.serialNumber();
            return false;
        }

    }
}
