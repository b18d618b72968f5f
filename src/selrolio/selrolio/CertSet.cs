/*
 * Holds a list of certificates and narrows it by serial number, subject, issuer, validity date or
 * key usage. Each filter builds and returns a new CertSet and leaves this one unchanged, so
 * filters can be chained. The list constructor copies the caller's list, so later changes to that
 * list do not reach the set. Key-usage filtering turns each certificate's usage names back into a
 * bit mask with convKeyUsageArr2Num and keeps a certificate only if it has every requested bit.
 */
using System;
using System.Collections.Generic;

namespace selrolio.selrolio
{
    public class CertSet
    {
        private List<Certificate> innerList;

        /// <summary>
        /// 证书集
        /// </summary>
        /// <param name="certlist">证书集</param>
        public CertSet(List<Certificate> certlist)
        {
            // Shallow copy: the set gets its own list but shares the Certificate objects; a null
            // list makes the List constructor throw ArgumentNullException.
            innerList = new List<Certificate>(certlist);
        }

        public CertSet()
        {
            innerList = new List<Certificate>();
        }

        /// <summary>
        /// 获取数量
        /// </summary>
        /// <returns>返回此集合的件数。</returns>
        public int size()
        {
            return innerList.Count;
        }

        /// <summary>
        /// 根据条件从数据集中取得某项证书
        /// </summary>
        /// <param name="idx">取得第idx位的证书</param>
        /// <returns>返回此集合的第idx件证书。</returns>
        public Certificate get(int idx)
        {
            // Indexes are 0 to size()-1; anything else throws ArgumentOutOfRangeException from the
            // list.
            return innerList[idx];
        }

        /// <summary>
        /// 返回集合中根据序列号筛选结果。
        /// </summary>
        /// <param name="sn">待筛选序列号</param>
        /// <returns>通过序列号筛选的结果。</returns>
        public CertSet bySerialnumber(string sn)
        {
            // Returns at the first match, so the result holds at most one certificate even when
            // several share a serial number. Both sides are upper-cased, so "0a1f" matches "0A1F".
            foreach (Certificate certificate in innerList)
            {
                if (certificate.serialNumber().ToUpper() == sn.ToUpper())
                {
                    List<Certificate> newInnerList = new List<Certificate>();
                    newInnerList.Add(certificate);
                    return new CertSet(newInnerList);
                }
            }

            // No match gives an empty set rather than null.
            return new CertSet();
        }

        /// <summary>
        /// 返回集合中证书主题筛选结果。
        /// </summary>
        /// <param name="subject">待筛选的证书主题</param>
        /// <returns>证书主题筛选的结果。</returns>
        public CertSet bySubject(string subject)
        {
            List<Certificate> newInnerList = new List<Certificate>();
            foreach (Certificate certificate in innerList)
            {
                // Case-sensitive substring match, so "CN=Ab" matches a subject containing it
                // anywhere; an empty filter string matches every certificate because IndexOf("")
                // is 0.
                if (certificate.subject().IndexOf(subject) != -1)
                {
                    newInnerList.Add(certificate);
                }
            }

            return new CertSet(newInnerList);
        }

        /// <summary>
        /// 返回集合中根据证书颁发者单位筛选结果
        /// </summary>
        /// <param name="issuer">待筛选的证书颁发者单位</param>
        /// <returns>证书颁发者单位的筛选结果。</returns>
        public CertSet byIssuer(string issuer)
        {
            List<Certificate> newInnerList = new List<Certificate>();
            foreach (Certificate certificate in innerList)
            {
                // Same substring rule as bySubject, applied to the issuer.
                if (certificate.issuer().IndexOf(issuer) != -1)
                {
                    newInnerList.Add(certificate);
                }
            }

            return new CertSet(newInnerList);
        }

        /// <summary>
        /// 返回集合中验证日期有效性的筛选结果。
        /// </summary>
        /// <param name="date">验证日期</param>
        /// <returns>通过验证日期有效性筛选的结果。</returns>
        public CertSet byValidity(DateTime date)
        {
            List<Certificate> newInnerList = new List<Certificate>();
            foreach (Certificate certificate in innerList)
            {
                // Both bounds are inclusive: a certificate whose notAfter equals date still
                // passes.
                if (DateTime.Compare(certificate.notBefore(), date) <= 0 && DateTime.Compare(date, certificate.notAfter()) <= 0)
                {
                    newInnerList.Add(certificate);
                }
            }

            return new CertSet(newInnerList);
        }
        /// <summary>
        /// 返回集合中验证当前日期有效性的筛选结果。（本质是调用byValidity(DateTime date)，以当前主机的本地时间为验证日期）
        /// </summary>
        /// <returns>返回通过验证主机当前日期有效性筛选的结果。</returns>
        public CertSet byValidity()
        {
            // Uses local time from DateTime.Now; DateTime.Compare ignores DateTimeKind, so the
            // stored dates are compared as plain ticks.
            return byValidity(DateTime.Now);
        }

        /// <summary>
        /// 返回集合中按验证密钥用途筛选的结果。
        /// </summary>
        /// <param name="keyUsages">认证密钥用法，为三中预定义的证书密钥用法中一个或多个，使用二进制或操作。</param>
        /// <returns>返回符合条件的证书字节集</returns>
        public CertSet byKeyUsage(Int32 keyUsages)
        {
            List<Certificate> newInnerList = new List<Certificate>();
            foreach (Certificate certificate in innerList)
            {
                // Requires all requested bits. For keyUsages 0x80|0x20 = 0xA0, a certificate with
                // only digitalSignature gives 0x80 & 0xA0 = 0x80, which is not 0xA0, so it is
                // dropped; keyUsages 0 keeps every certificate.
                if ((convKeyUsageArr2Num(certificate.keyUsage()) & keyUsages) == keyUsages)
                {
                    newInnerList.Add(certificate);
                }
            }

            return new CertSet(newInnerList);
        }

        /// <summary>
        /// 返回集合中按验证密钥用途筛选的结果。
        /// </summary>
        /// <param name="keyUsagesStrArr">认证密钥用法，为三中预定义的证书密钥用法中一个或多个，使用二进制或操作。</param>
        /// <returns>返回符合条件的证书字节集</returns>
        public CertSet byKeyUsage(List<string> keyUsagesStrArr)
        {
            // Unrecognised names add no bit, so they add no requirement.
            int keyUsages = convKeyUsageArr2Num(keyUsagesStrArr);
            return this.byKeyUsage(keyUsages);
        }


        /// <summary>
        /// 返回集合中验证密钥用途为签名的筛选结果。
        /// </summary>
        /// <param name="s">验证消息</param>
        /// <returns>返回该证书密钥用途为数字签名的证书字节集。</returns>
        public CertSet forSign(String s)
        {
            // Keeps certificates whose usage includes digitalSignature (0x80).
            return byKeyUsage(TCA.digitalSignature);
        }

        /// <summary>
        /// 返回集合中验证密钥用途为加密的筛选结果。
        /// </summary>
        /// <param name="s">验证消息</param>
        /// <returns>返回该证书密钥用途为密钥加密的证书字节集。</returns>
        public CertSet forEncrypt(String s)
        {
            // Keeps certificates whose usage includes keyEncipherment (0x20).
            return byKeyUsage(TCA.keyEncipherment);
        }

        /// <summary>
        /// ORs the TCA bit for each known usage name into one int; names are matched exactly and
        /// case-sensitively. nonRepudiation and contentCommitment both map to 0x40, so either name
        /// sets the same bit.
        /// </summary>
        private int convKeyUsageArr2Num(List<string> strArr)
        {
            int usages = 0;

            foreach (string str in strArr)
            {
                if (str == "digitalSignature")
                {
                    usages |= TCA.digitalSignature;
                }
                else if (str == "nonRepudiation")
                {
                    usages |= TCA.nonRepudiation;
                }
                else if (str == "keyEncipherment")
                {
                    usages |= TCA.keyEncipherment;
                }
                else if (str == "dataEncipherment")
                {
                    usages |= TCA.dataEncipherment;
                }
                else if (str == "keyAgreement")
                {
                    usages |= TCA.keyAgreement;
                }
                else if (str == "keyCertSign")
                {
                    usages |= TCA.keyCertSign;
                }
                else if (str == "cRLSign")
                {
                    usages |= TCA.cRLSign;
                }
                else if (str == "encipherOnly")
                {
                    usages |= TCA.encipherOnly;
                }
                else if (str == "decipherOnly")
                {
                    usages |= TCA.decipherOnly;
                }
                else if (str == "contentCommitment")
                {
                    usages |= TCA.contentCommitment;
                }
            }

            return usages;
        }
    }
}
