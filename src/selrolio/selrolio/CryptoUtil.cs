/*
 * Static helpers for random bytes and symmetric encryption and decryption, each converting keys,
 * IVs and data to base64 and calling ComBrg. The in-memory helpers parse ComBrg's JSON reply and
 * decode its "result" field. The file helpers pass paths with IO_FILE flags and ComBrg reads and
 * writes the files. The last argument to ComBrg.symm is true for encryption and false for
 * decryption. The file helpers return true whenever ComBrg.symm returns without throwing, because
 * its reply is never inspected.
 */
using System;

using Newtonsoft.Json.Linq;

namespace selrolio.selrolio
{
    internal class CryptoUtil
    {
        /// <summary>
        /// 产生随机字节数组
        /// </summary>
        /// <param name="byteLen">随机字节数组长度</param>
        /// <returns>随机字节数组</returns>
        public static byte[] random(int byteLen)
        {
            // The reply's "result" field holds the random bytes as base64.
            JObject parsedJson = JObject.Parse(ComBrg.random(byteLen));
            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        /// <summary>
        /// 对原始数据做为对称加密
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="iv">初始化向量</param>
        /// <param name="alg">kalg算法，预定义的密码算法中的只能</param>
        /// <param name="srcData">原始数据</param>
        /// <returns>加密结果</returns>
        public static byte[] symmEnc(byte[] key, byte[] iv, TcaAlg alg, byte[] srcData)
        {
            string keyB64 = Convert.ToBase64String(key);
            string ivB64 = Convert.ToBase64String(iv);
            // Maps the TcaAlg value to the numeric id the SDK expects.
            int kalg = tcu.tcaAlg2SDKAlg(alg);
            int inType = ComBrg.IO_MSG | ComBrg.IO_B64;
            string srcDataB64 = Convert.ToBase64String(srcData);
            int outType = ComBrg.IO_MSG | ComBrg.IO_B64;
            string outParam = "noset";

            // Final true selects encryption.
            JObject parsedJson = JObject.Parse(ComBrg.symm(keyB64, ivB64, kalg, inType, srcDataB64, outType, outParam, true));

            return Convert.FromBase64String(parsedJson["result"].ToString());
        }

        /// <summary>
        /// 对原始数据做为对称加密,并写入文件
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="iv">初始化向量</param>
        /// <param name="alg">kalg算法，预定义的密码算法中的只能</param>
        /// <param name="srcPath">原始数据源文件路径</param>
        /// <param name="dstPath"> 加密结果写入的文件路径</param>
        /// <returns> true加密成功,false加密失败</returns>
        public static bool symmEncFile2File(byte[] key, byte[] iv, TcaAlg alg, string srcPath,
            string dstPath)
        {
            string keyB64 = Convert.ToBase64String(key);
            string ivB64 = Convert.ToBase64String(iv);
            int kalg = tcu.tcaAlg2SDKAlg(alg);
            int inType = ComBrg.IO_FILE | ComBrg.IO_BIN;
            int outType = ComBrg.IO_FILE | ComBrg.IO_BIN;
            // Source and destination are both raw binary files.
            ComBrg.symm(keyB64, ivB64, kalg, inType, srcPath, outType, dstPath, true);

            // The reply is ignored, so true only means no exception was thrown.
            return true;
        }


        /// <summary>
        /// 对原始数据做为对称解密,并写入文件
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="iv">初始化向量</param>
        /// <param name="alg">kalg算法，预定义的密码算法中的只能</param>
        /// <param name="srcPath">原始数据源文件路径</param>
        /// <param name="dstPath"> 解密结果写入的文件路径</param>
        /// <returns> true解密成功,false解密失败</returns>
        public static bool symmDec(byte[] key, byte[] iv, TcaAlg alg, string srcPath,
            string dstPath)
        {
            string keyB64 = Convert.ToBase64String(key);
            string ivB64 = Convert.ToBase64String(iv);
            int kalg = tcu.tcaAlg2SDKAlg(alg);
            // Reads the source file as base64 text (IO_B64), unlike symmDecFile2File, which reads
            // raw binary, so it does not take the binary output of symmEncFile2File.
            int inType = ComBrg.IO_FILE | ComBrg.IO_B64;
            int outType = ComBrg.IO_FILE | ComBrg.IO_BIN;
            // Final false selects decryption; the plaintext is written as binary.
            ComBrg.symm(keyB64, ivB64, kalg, inType, srcPath, outType, dstPath, false);

                return true;
        }

        /// <summary>
        /// 对原始数据做为对称解密,并写入文件
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="iv">初始化向量</param>
        /// <param name="alg">kalg算法，预定义的密码算法中的只能</param>
        /// <param name="srcPath">原始数据源文件路径</param>
        /// <param name="dstPath"> 解密结果写入的文件路径</param>
        /// <returns> true解密成功,false解密失败</returns>
        public static bool symmDecFile2File(byte[] key, byte[] iv, TcaAlg alg, string srcPath,
            string dstPath)
        {
            string keyB64 = Convert.ToBase64String(key);
            string ivB64 = Convert.ToBase64String(iv);
            int kalg = tcu.tcaAlg2SDKAlg(alg);
            int inType = ComBrg.IO_FILE | ComBrg.IO_BIN;
            int outType = ComBrg.IO_FILE | ComBrg.IO_BIN;
            // Same binary in and out flags as symmEncFile2File, with false, so this reverses that
            // method's output.
            ComBrg.symm(keyB64, ivB64, kalg, inType, srcPath, outType, dstPath, false);

            return true;

        }
    }
}
