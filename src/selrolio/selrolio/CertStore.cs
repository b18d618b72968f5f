/*
 * Represents one key store, identified by a name and the type number ComBrg.listKeyStore reports
 * for it. listAllCerts collects certificates from the "MY" and "Address" stores through ComBrg,
 * and listCerts keeps those whose recorded key store name equals this store's name. Instances come
 * from byName, which looks the name up among the known stores, or byCert, which reuses the store
 * recorded in a certificate. The private genCsr overloads build certificate requests for this
 * store through ComBrg.genCsr.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace selrolio.selrolio
{
    public class CertStore
    {
        private string storeName;

        private int storeType;


        internal CertStore(string storeName, int storeType)
        {
            this.storeName = storeName;
            this.storeType = storeType;
        }

        private String genCsr(Certificate cert) // 用当前库根据cert里密钥的算法信息调用csrgen
        {
            int subjectAlg = cert.getCertInfo().getPublicKeyAlg();
            // A 256-bit key gets an SM3 signature hash; any other size gets SHA1.
            int signAlg = tcu.tcaAlg2SDKAlg(cert.publicKeySize() == 256 ? TcaAlg.SM3 : TcaAlg.SHA1);
            // Reuses the key container recorded for the certificate, so the request is for the
            // existing key pair.
            return ComBrg.genCsr("peldador", storeName, storeType, cert.getCertInfo().getKeyStoreContainer(), 2, subjectAlg, signAlg);
        }

        private String genCsr(TcaAlg alg)
        {
            return genCsr(alg, "peldador");
        }

        private String genCsr(TcaAlg alg, String subjectDn)
        {
            int subjectAlg = tcu.tcaAlg2SDKAlg(alg);
            // SM2 gets SM3; every other algorithm gets SHA1.
            int signAlg = tcu.tcaAlg2SDKAlg(alg == TcaAlg.SM2 ? TcaAlg.SM3 : TcaAlg.SHA1);
            // Passes an empty container name, unlike the certificate-based overload.
            return ComBrg.genCsr(subjectDn, storeName,storeType, "", 2, subjectAlg, signAlg);
        }

        /// <summary>
        /// 读取存储库中所有证书
        /// </summary>
        /// <returns>某一存储库中的所有证书集。</returns>
        public CertSet listCerts()
        {
            CertSet allCerts = listAllCerts();
            List<Certificate> targetStoreCertList = new List<Certificate>();
            for (int i = 0; i < allCerts.size(); i++)
            {
                // Exact, case-sensitive string comparison of store names.
                if (allCerts.get(i).getCertInfo().getKeyStoreName() == storeName)
                {
                    targetStoreCertList.Add(allCerts.get(i));
                }
            }

            return new CertSet(targetStoreCertList);
        }

        /// <summary>
        /// 获取所有证书列表
        /// </summary>
        /// <returns>所有证书集。</returns>
        public static CertSet listAllCerts()
        {
            List<Certificate> allCerts = new List<Certificate>();
            // "MY" certificates come first, then "Address" certificates.
            allCerts.AddRange(ComBrg.listCert("MY"));
            allCerts.AddRange(ComBrg.listCert("Address"));
            return new CertSet(allCerts);
        }

        /// <summary>
        /// 查询存储库列表
        /// </summary>
        /// <returns>所有存储库名。</returns>
        public static List<string> listStore()
        {
            Dictionary<string, int> names = ComBrg.listKeyStore();
            return new List<string>(names.Keys);
        }

        /// <summary>
        /// 根据存储库名称获取存储库对象
        /// </summary>
        /// <param name="storeName">存储库名称</param>
        /// <returns>存储库名对应的存储对象CertStore。</returns>
        public static CertStore byName(string storeName)
        {   
            // The store type comes from the same dictionary the name was found in.
            if (ComBrg.listKeyStore().TryGetValue(storeName, out int stype)) {
                return new CertStore(storeName, stype);
            }
            // Unknown names yield null, so callers must check before use.
            return null;
        }
        
        
        public static  CertStore byCert(Certificate certificate)
        {
            // No lookup against the known stores; the name and type are taken from the certificate
            // as they are.
            return new CertStore(certificate.getCertInfo().getKeyStoreName(), certificate.getCertInfo().getKeyStoreType());
        }

        private static void installCert(string b64Cert)
        {
        }

        private static void installCert(string b64Cert, string encCert, string encryptedEncCertPrivateKey)
        {
        }
    }
}
