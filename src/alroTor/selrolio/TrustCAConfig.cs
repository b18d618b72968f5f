/*
 * Holds a trust configuration read from a JSON string. The constructor takes the base64 CA
 * certificate under "cert" and turns it into a CertInfo through CertInfoByB64, which sends it to
 * the certificate component for parsing. It then reads the boolean "checkRevoke". The other
 * read-only properties are not set by the constructor, so they keep their initial values: null
 * strings, an empty list and RevokeMode.Nocheck.
 */
using System;
using System.Collections.Generic;
using selrolio.selrolio;
using Newtonsoft.Json.Linq;

namespace alroTor.selrolio {
    class TrustCAConfig {
        private string baseCrlUrl;
        public string BaseCrlUrl {
            get {
                return baseCrlUrl;
            }
        }

        private string deltaUrl;
        public string DeltaUrl {
            get {
                return deltaUrl;
            }
        }

        private string savePath;
        public string SavePath {
            get {
                return savePath;
            }
        }

        private List<int> retryPolicy = new List<int>();
        public List<int> RetryPolicy {
            get {
                return retryPolicy;
            }
        }

        private bool checkRevoke;
        public bool CheckRevoke {
            get {
                return checkRevoke;
            }
        }

        private CertInfo caCertInfo;
        public CertInfo CaCertInfo {
            get {
                return caCertInfo;
            }
        }

        private RevokeMode revokeMode = RevokeMode.Nocheck;

        public RevokeMode RevokeMode {
            get {
                return revokeMode;
            }
        }


        public TrustCAConfig(String jsonTrustConfig) {
            JObject jo = JObject.Parse(jsonTrustConfig);
            // A missing "cert" key yields a null token, so ToString throws NullReferenceException.
            // Any parse failure inside CertInfoByB64 also ends construction.
            string b64Cert = jo["cert"].ToString();
            caCertInfo = CertInfo.CertInfoByB64(b64Cert);

            // Value<bool> needs "checkRevoke" present and convertible to bool, otherwise the
            // constructor throws.
            checkRevoke = jo["checkRevoke"].Value<bool>();
        }

    }

}
