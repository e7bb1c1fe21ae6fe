using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RC4Example
{
    /// <summary>
    /// RC4流密码加密类（对应JS XOR自定义实现）
    /// </summary>
    public class RC4Cipher
    {
        /// <summary>
        /// Keystream position persists across Process calls. Decrypting from the start needs a new
        /// instance built from the same key.
        /// </summary>
        private int i = 0;
        private int j = 0;
        private byte[] S = new byte[256];

        /// <summary>
        /// 初始化RC4加密算法（KSA阶段）
        /// </summary>
        /// <param name="key">加密密钥</param>
        public RC4Cipher(byte[] key)
        {
            // 初始化S盒（恒等排列）
            for (int i = 0; i < 256; i++)
            {
                S[i] = (byte)i;
            }

            int keyLength = key.Length;
            // These i and j shadow the fields, so the fields are still 0 when the first Process
            // call begins.
            int j = 0;

            // 密钥调度算法（KSA） - 与JS完全一致
            for (int i = 0; i < 256; i++)
            {
                // JS: j = (j + S[i] + keyEncrypted[i % len]) % 256;
                j = (j + S[i] + key[i % keyLength]) % 256;
                // JS: swap(S, i, j);
                Swap(S, i, j);
            }
        }

        /// <summary>
        /// 交换数组中的两个元素
        /// </summary>
        private void Swap(byte[] array, int a, int b)
        {
            byte temp = array[a];
            array[a] = array[b];
            array[b] = temp;
        }

        /// <summary>
        /// 加密/解密数据（XOR流异或实现，对称加密）
        /// 对应JS的 Process() 方法
        /// </summary>
        /// <param name="data">原始数据</param>
        /// <returns>加密/解密后的数据</returns>
        public byte[] Process(byte[] data)
        {
            byte[] result = new byte[data.Length];

            for (int index = 0; index < data.Length; index++)
            {
                // JS: i = (i + 1) % 256;
                // JS: j = (j + S[i]) % 256;
                i = (i + 1) % 256;
                // Each byte advances and permutes S, so output depends on how many bytes were
                // processed before.
                j = (j + S[i]) % 256;
                // JS: swap(S, i, j);
                Swap(S, i, j);

                // JS: var t = S[(S[i] + S[j]) % 256];
                byte t = S[(S[i] + S[j]) % 256];

                // JS: ret += String.fromCharCode(data[k] ^ t) 
                // 使用XOR异或操作（而不是加法），对称加密，双向兼容
result[index] = (byte)(data[index] ^ t);
            }

            // XOR makes the operation its own inverse. Feeding the output to a new cipher with the
            // same key restores the input.
            return result;
        }
    }

    /// <summary>
    /// OpenSSL EVP_BytesToKey 算法实现
    /// 用于派生加密密钥
    /// </summary>
    public static class EVP_BytesToKey
    {
        /// <summary>
        /// 从密码和盐派生加密密钥
        /// </summary>
        /// <param name="password">密码字符串</param>
        /// <param name="salt">盐值（8字节）</param>
        /// <param name="keyLen">需要的密钥长度（字节）</param>
        /// <returns>派生出的密钥</returns>
        public static byte[] DeriveKey(string password, byte[] salt, int keyLen)
        {
            // One MD5 round per 16-byte block, with no iteration count and no IV output.
            using (MD5 md5 = MD5.Create())
            {
                List<byte> derivedBytes = new List<byte>();
                byte[] lastHash = new byte[0];
                byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

                // EVP_BytesToKey 算法的迭代过程
                while (derivedBytes.Count < keyLen)
                {
                    // 生成下一个哈希块：Hash = MD5(LastHash + Password + Salt)
                    byte[] combined = lastHash.Concat(passwordBytes).Concat(salt).ToArray();
                    // For keyLen 32, the first block is MD5(password+salt) and the second is
                    // MD5(block1+password+salt). Together they give exactly 32 bytes.
                    lastHash = md5.ComputeHash(combined);
                    derivedBytes.AddRange(lastHash);
                }

                // Trims the last block when keyLen is not a multiple of 16; keyLen 0 yields an
                // empty key.
                return derivedBytes.Take(keyLen).ToArray();
            }
        }
    }

    /// <summary>
    /// RC4加密助手类，提供高级加密/解密接口
    /// </summary>
    public static class RC4Helper
    {
        /// <summary>
        /// 固定密钥（与JS前端完全一致）
        /// </summary>
        private static readonly string Key = "YOUR_RC4_KEY";

        /// <summary>
        /// 加密字符串 - 与JS CryptoJS兼容
        /// 
        /// 加密结果格式（与JS相同）：
        /// ┌─ "Salted__"（8字节）
        /// ├─ 盐值（8字节，随机生成）
        /// └─ 加密数据（RC4流异或处理）
        /// 
        /// 加密流程：
        /// 1. 生成8字节随机盐值
        /// 2. 使用EVP_BytesToKey从密钥和盐派生32字节加密密钥
        /// 3. 使用RC4算法对数据进行流异或加密
        /// 4. 组合 Salted__ + 盐 + 加密数据
        /// 5. Base64编码返回
        /// 
        /// 与JS对应关系：
        /// JS中为：RC4Encrypt(val) => 返回 "Salted__" + salt + data 的Base64
        /// C#中完全相同
        /// </summary>
        /// <param name="val">要加密的文本</param>
        /// <returns>加密后的Base64字符串</returns>
        public static string RC4Encrypt(string val)
        {
            // 生成8字节随机盐
            byte[] salt = new byte[8];
            // A new salt per call, so the same text encrypts to different output each time.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            // 使用EVP_BytesToKey从密钥和盐派生32字节密钥（与JS完全一致）
            byte[] derivedKey = EVP_BytesToKey.DeriveKey(Key, salt, 32);

            // 将输入文本转换为UTF8字节
            byte[] originBytes = Encoding.UTF8.GetBytes(val);

            // 使用RC4算法进行流异或加密（对称加密）
            RC4Cipher cipher = new RC4Cipher(derivedKey);
            // Output is the same length as the input. For example, "abc" gives 8+8+3 = 19 bytes,
            // which is 28 Base64 characters.
            byte[] encryptedBytes = cipher.Process(originBytes);

            // 组合结果：Salted__ + 盐 + 加密数据
            // 与JS完全相同的组合方式
            byte[] result = Encoding.ASCII.GetBytes("Salted__")
                .Concat(salt)
                .Concat(encryptedBytes)
                .ToArray();

            // Base64编码返回
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// 解密Base64字符串
        /// 期望输入格式：Salted__ + 盐值(8字节) + 加密数据
        /// </summary>
        /// <param name="val">要解密的Base64字符串</param>
        /// <returns>解密后的原始文本</returns>
        public static string RC4Decrypt(string val)
        {
            // Invalid Base64 throws FormatException before the header check.
            byte[] rawBytes = Convert.FromBase64String(val);
            // Exactly 16 bytes passes and decrypts to an empty string.
            if (rawBytes.Length < 16 || !rawBytes.Take(8).SequenceEqual(Encoding.ASCII.GetBytes("Salted__")))
                throw new Exception("Invalid format");

            byte[] salt = rawBytes.Skip(8).Take(8).ToArray();
            byte[] encryptedData = rawBytes.Skip(16).ToArray();

            // The key must be re-derived from the stored salt; it is the only per-message input.
            byte[] derivedKey = EVP_BytesToKey.DeriveKey(Key, salt, 32);
            RC4Cipher cipher = new RC4Cipher(derivedKey);

            byte[] result = cipher.Process(encryptedData);
            return Encoding.UTF8.GetString(result);
        }
    }
}
