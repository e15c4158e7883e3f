/*
 * Keeps one program's trial and registration state in static fields and persists it as the byte
 * image of a fixed-layout struct under a per-product CLSID registry key. Init stores the two key
 * numbers and the product GUID, then LoadRegistryValues fills the fields from the registry or
 * resets them to a fresh trial. A registration code is checked by the nested codec: 32 hex digits
 * become 16 chars, are masked with a product/version value, decoded in blocks by modular
 * exponentiation and compared with a value derived from the email and keys. Reading DaysLeft,
 * Expired or TimesLeft can rewrite the stored countdown, so those getters have side effects.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Syromex.LocalRegister
{
    /// <summary>
    /// 注册过期判断基于时间或基于计数
    /// </summary>
    public enum RegExpireType
    {
        /// <summary>
        /// Time counts days until expireTime; Count counts uses held in lastCountDown, which Save
        /// decrements.
        /// </summary>
        Time,
        Count
    }

    internal static class RecoveritLocalRegister
    {
        /// <summary>
        /// Its marshalled byte image is the registry "Data" value. Structs are sequential by
        /// default, and with default ANSI marshalling each ByValTStr field takes SizeConst bytes
        /// inline, so changing field order, types or SizeConst changes the stored format.
        /// </summary>
        private struct RegInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String License;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String Organization;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String RegCode;
            /// 注册用的邮箱
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String Email;
            /// 注册的本地化产品名称
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String Product;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
            public String StrExp2;
            /// 产品对应的版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public String RegVersion;
            /// 剩余次数
            public Int32 LastCountDown;
            /// 许可证证类型（时间限制，次数限制）
            public Int32 LicenseType;
            /// 扩展字段，先保留
            public Int32 IntExp3;
            public Int32 IntExp4;
            public Int32 IntExp5;
            /// 到期时间
            public Int64 ExpireTime;
            /// 扩展字段，先保留
            public Int64 TimeExp5;
        }

        #region Private Fields

        /// <summary>
        /// 产品唯一标识GUID长度
        /// </summary>
        private const int GUIDLENGTH = 38;

        /// <summary>
        /// 产品唯一标识GUID
        /// </summary>
        private static string progGuid;

        /// <summary>
        /// 过期类型
        /// </summary>
        private static RegExpireType expireType = RegExpireType.Time;

        /// <summary>
        /// RegCode
        /// </summary>
        private static string regCode;

        /// <summary>
        /// 过期时间点
        /// </summary>
        private static DateTime expireTime = DateTime.Today;

        /// <summary>
        /// 过期计数
        /// </summary>
        private static int expireCount = 30;

        /// <summary>
        /// RSA公钥
        /// </summary>
        private static uint keyn;

        /// <summary>
        /// RSA私钥
        /// </summary>
        private static uint keyd;

        /// <summary>
        /// 是否启用兼容旧版本注册表存在方式
        /// </summary>
        private static bool compatibleRegStore = false;

        /// <summary>
        /// 过期后是否强制不可用
        /// </summary>
        private static bool timebomb = true;

        /// <summary>
        /// 是否检查过系统过期倒流
        /// </summary>
        private static bool checkTamper = true;

        /// <summary>
        /// 上一次未注册时剩余天数/次数
        /// </summary>
        private static int lastCountDown = 0;

        /// <summary>
        /// 邮箱地址最大长度
        /// </summary>
        private static int maxChars = 50;

        /// <summary>
        /// 邮箱地址最小长度
        /// </summary>
        private static int minChars = -1;

        /// <summary>
        /// 注册邮箱
        /// </summary>
        private static string email;

        /// <summary>
        /// 产品唯一标识
        /// </summary>
        private static string product;

        #endregion Private Fields

        #region RSACodec

        /// <summary>
        /// RSA认证
        /// </summary>
        private static class RSAKeyCodec
        {
            /// <summary>
            /// 认证码检查
            /// </summary>
            /// <param name="n">n</param>
            /// <param name="d">d</param>
            /// <param name="sn">注册码</param>
            /// <param name="email">邮箱</param>
            /// <param name="product">产品</param>
            /// <param name="version">版本</param>
            /// <returns>认证成功或者失败</returns>
            internal static bool VerifySN(uint n, uint d, string sn, string email, string product, string version)
            {
                // The code must be exactly 32 hex digits, which is 16 bytes after conversion; a
                // zero key or equal keys fail before any decoding.
                if (string.IsNullOrEmpty(sn)) return false;
                if (sn.Length != 32) return false;
                if ((0 == n) || (0 == d) || (n == d)) return false;

                bool result = false;
                string snData = HexStrToBinary(sn);
                if (string.IsNullOrEmpty(snData)) return false;
                // With both product and version empty, the data passes through unchanged;
                // otherwise the first 16 chars are XOR-masked.
                snData = EncodeProductKey(snData, product, version);
                // Decodes the 16 chars in four 4-char blocks, giving 12 chars, so indexes 0 to 11
                // below exist.
                string snKey = rsa_decode(snData, n, d);

                if (string.IsNullOrEmpty(email))
                {
                    email = "";
                }
                var temp = new StringBuilder();
                // Leading check letter from the keys: n + d = 30 gives 30 % 26 = 4, and 4 + 65 is
                // 'E'.
                char val = (Char)(byte)((n + d) % 26 + 65);
                temp.Append(val);
                // The email is uppercased with the invariant culture, so the check ignores email
                // case; an empty email contributes no chars.
                temp.Append(GenerateCode(email.ToUpper(CultureInfo.InvariantCulture), n, d));

                // A nonzero first decoded char selects the older format, compared whole and
                // case-sensitively with the expected text; a zero first char selects the marker
                // check below.
                if (string.IsNullOrEmpty(snKey) || snKey[0] != 0)
                {
                    //ori
                    result = string.Compare(temp.ToString(), snKey, false) == 0;
                }
                else
                {
                    // new
                    result = true;
                    // Marker format: chars 2, 5, 7 and 10 XORed with the low byte of d must give
                    // 'W', 'S', 'R' and 'D', and char 11 XORed with 'S' and the low byte of n must
                    // give 'W'. Any mismatch leaves the result false.
                    if ((byte)'W' != (byte)(snKey[2] ^ (byte)d))
                        result = false;
                    if ((byte)'S' != (byte)(snKey[5] ^ (byte)d))
                        result = false;
                    if ((byte)'R' != (byte)(snKey[7] ^ (byte)d))
                        result = false;
                    if ((byte)'D' != (byte)(snKey[10] ^ (byte)d))
                        result = false;
                    if ((byte)'W' != (byte)(snKey[11] ^ (byte)'S' ^ (byte)n))
                        result = false;
                }
                return result;
            }

            /// <summary>
            /// 随机数
            /// </summary>
            static uint RANDKEY(uint a)
            {
                // Values strictly between 4096 and 61000 pass through; any other value is folded
                // into 4096..59999, e.g. 100 becomes 4096 + 100 % 55904 = 4196.
                if (a > 4096 && a < 61000) return a;
                else return 4096 + a % (60000 - 4096);
            }

            //质数表

            static byte[] PrimeTable = new byte[]{
		        3,  5,  7,  11, 13, 17, 19, 23, 29, 31, 37, 41,
		        43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97
	        };

            /// <summary>
            /// 返回紧跟其后的素数
            /// </summary>
            /// <param name="a">种子数</param>
            /// <returns>素数</returns>
            static uint getPrime(uint a)
            {
                // Rounds a up to odd, then steps by 2 until a candidate has no divisor in
                // PrimeTable and none among odd numbers from 101 up to i / 10. Example: a = 100
                // becomes 101, no table prime divides it, 101 > 101 / 10, so 101 is returned.
                uint i = 9;
                uint j = 0;

                if (a % 2 == 0) a++;
                i = a;

                while (true)
                {
                    j = 0;
                    for (; j < 24; j++)
                    {
                        if (i % PrimeTable[j] == 0) break;
                    }

                    if (j >= 24)
                    {
                        j = 101;
                        for (; j <= i / 10; j += 2)
                        {
                            if (i % j == 0) break;
                        }

                        if (j > i / 10)
                            return i;
                    }

                    i += 2;
                }
            }

            /// <summary>
            /// 十六进制字符串转换为二进制字符串
            /// </summary>
            static string HexStrToBinary(string pText)
            {
                // Empty or odd-length input yields empty. Each pair of digits becomes one char
                // 0..255, e.g. "4F" gives char 79; any pair that fails to parse makes the whole
                // result empty.
                if (string.IsNullOrEmpty(pText) || (pText.Length & 1) != 0)
                {
                    return string.Empty;
                }

                int length = pText.Length / 2;
                StringBuilder temp = new StringBuilder(length);
                // Presizing the builder lets the loop assign by index instead of appending.
                temp.Length = length;

                for (int i = 0; i < length; i++)
                {
                    int result;
                    if (int.TryParse(pText.Substring(i * 2, 2), NumberStyles.HexNumber, null, out result))
                    {
                        temp[i] = (char)result;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }

                return temp.ToString();
            }

            /// <summary>
            /// 根据email产生激活码
            /// </summary>
            /// <param name="pEmail">email</param>
            /// <returns>激活码</returns>
            static string GenerateCode(string pEmail, uint nKey, uint nKey2)
            {
                // The whole string is first folded into one running sum, and each of the 11 output
                // chars mixes three picked input chars with that sum.
                if (string.IsNullOrEmpty(pEmail))
                {
                    return string.Empty;
                }

                uint index = 0;

                int length = pEmail.Length;
                for (int i = 0; i < length; i++)
                {
                    // Position-weighted sum that wraps in uint. For "AB": i = 0 adds 65, and i = 1
                    // adds 66*1*2 + 66 + 1 = 199, so index = 264.
                    index += (uint)(pEmail[i] * i * (i + 1) + pEmail[i] + i);
                }

                StringBuilder key = new StringBuilder();
                // The result is always 12 chars: 11 computed chars plus a trailing char 0.
                key.Length = 12;

                for (int i = 0; i < 11; i++)
                {
                    // The picked position depends on both keys and the sum, using wrapping int
                    // multiplication. With keys 0 and "AB" it is 264 % 2 = 0.
                    int j = (int)((uint)((10 - i + 1) * (int)nKey * (int)nKey2 + (int)index) % (uint)length);

                    // The byte cast keeps each char in 0..255. For "AB" at i = 0: 65 + 65 + 65 + 0
                    // + 264 = 459, which truncates to 203.
                    key[i] = (char)(byte)(pEmail[j] + pEmail[i % length] + pEmail[(int)(i * index % length)] + i + index);
                }
                key[11] = (char)0;

                return key.ToString();
            }

            /// <summary>
            /// 根据产品和版本生成一个8位的认证码
            /// </summary>
            /// <param name="pProduct">产品</param>
            /// <param name="pVersion">版本</param>
            static string EncodeProductKey(string data, string pProduct, string pVersion)
            {
                // Builds a 12-char mask from the uppercased product plus version using
                // GenerateCode with zero keys, then XORs it over the first 16 data chars. The
                // caller must supply at least 16 chars.
                var temp = new StringBuilder();

                temp.Append(pProduct.ToUpper(CultureInfo.InvariantCulture));
                temp.Append(pVersion.ToUpper(CultureInfo.InvariantCulture));
                if (temp.Length > 0)
                {
                    var xor = GenerateCode(temp.ToString(), 0, 0);
                    StringBuilder xorData = new StringBuilder(16);
                    xorData.Length = 16;
                    for (int i = 0; i < 16; i++)
                    {
                        // i % 12 reuses mask chars 0 to 3 for positions 12 to 15, and mask char 11
                        // is 0, so data char 11 passes through unchanged.
                        xorData[i] = (char)(data[i] ^ xor[i % 12]);
                    }
                    return xorData.ToString();
                }
                return data;
            }

            /// <summary>
            /// 构造随机邮箱
            /// </summary>

            static string random_mail()
            {
                // Produces 10 to 19 random lowercase letters followed by a fixed mail domain.
                string temp = "abcdefghijklmnopqrstuvwxyz";
                Random random = new Random();
                int length = (random.Next() % 10) + 10;
                var mail = new StringBuilder(length);
                mail.Length = length;
                for (int i = 0; i < length; i++)
                {
                    mail[i] = temp[random.Next() % 26];
                }
                mail.Append("@syromex.com");

                return mail.ToString();
            }

            /// <summary>
            /// 二进制字符串转换为十六进制字符串
            /// </summary>
            static string BinaryToHexStr(string data)
            {
                if (string.IsNullOrEmpty(data))
                {
                    return string.Empty;
                }

                StringBuilder temp = new StringBuilder();
                temp.Length = data.Length * 2;

                foreach (char ch in data)
                {
                    temp.Append(string.Format("{0:X}", (byte)ch));
                }

                return temp.ToString();
            }

            /// <summary>
            /// Binary GCD: orders the pair so a &gt;= b, factors out shared twos, strips a lone
            /// factor of two, and for two odd values recurses on their half-sum and
            /// half-difference, which have the same common divisors.
            /// </summary>
            static long gcd(uint a, uint b)
            {
                if (a < b)
                {
                    uint t = a;
                    a = b;
                    b = t;
                }

                if (b == 0)
                    return a;
                if (0 == (a & 1) && 0 == (b & 1))
                    return 2 * gcd(a >> 1, b >> 1);
                if (0 == (a & 1))
                    return gcd(a >> 1, b);
                if (0 == (b & 1))
                    return gcd(a, b >> 1);
                return gcd((a + b) >> 1, (a - b) >> 1);
            }

            /// <summary>
            /// Extended Euclid with three rotating slots (index i % 3) that keep the last two
            /// remainders and coefficients. It returns the x coefficient paired with the last
            /// nonzero remainder in wrapping uint arithmetic: x = 3, y = 7 ends with coefficient -2
            /// (3 * -2 ≡ 1 mod 7), held as 4294967294.
            /// </summary>
            static uint Euclid(uint x, uint y)
            {
                int i = 2;
                uint[] q = new uint[3];
                uint[] a = new uint[3];
                uint[] b = new uint[3];
                uint[] c = new uint[3];
                UInt32 inv = 0;

                a[0] = x;
                a[1] = y;
                b[0] = 1;
                c[0] = 0;
                b[1] = 0;
                c[1] = 1;

                while (a[(i - 1) % 3] != 0)
                {
                    q[i % 3] = (UInt32)(a[(i - 2) % 3] / a[(i - 1) % 3]);
                    a[i % 3] = (UInt32)(a[(i - 2) % 3] - q[i % 3] * a[(i - 1) % 3]);
                    b[i % 3] = (UInt32)(b[(i - 2) % 3] - q[i % 3] * b[(i - 1) % 3]);
                    c[i % 3] = (UInt32)(c[(i - 2) % 3] - q[i % 3] * c[(i - 1) % 3]);
                    i++;
                }

                inv = b[(i - 2) % 3];
                if (inv < 0)
                    inv += y;

                return inv;
            }

            /// <summary>
            /// Square-and-multiply over all 32 exponent bits, computing m^e mod n. The ulong
            /// accumulator keeps products below 2^64 for any n under 2^32. Example: m = 2, e = 5, n
            /// = 7 gives p = 2, then 4, which equals 32 mod 7.
            /// </summary>
            static uint rsa32(uint m, uint n, uint e)
            {
                ulong a;
                uint i;
                uint p = 1;

                a = m;

                for (i = 0; i < 32; i++)
                {
                    if ((e & 0x01) > 0)
                        p = (UInt32)(p * a % n);
                    a = a * a % n;
                    e = (UInt32)(e >> 1);
                }

                return p;
            }

            static string rsa_encode24_2_32(String pT, uint n, uint e)
            {
                // Packs three chars little-endian into a 24-bit value before exponentiation.
                UInt32 temp = rsa32(
                    (UInt32)pT[0] |
                    ((UInt32)pT[1] << 8) |
                    ((UInt32)pT[2] << 16),
                    n, e);

                StringBuilder code = new StringBuilder();
                code.Length = 4;
                // Writes the 32-bit result back as four little-endian chars, so each 3-char block
                // becomes 4 chars.
                code[0] = (Char)(temp & 0xFF);
                code[1] = (Char)((temp & 0xFF00) >> 8);
                code[2] = (Char)((temp & 0xFF0000) >> 16);
                code[3] = (Char)((temp & 0xFF000000) >> 24);
                return code.ToString();
            }

            static string rsa_decode32_2_24(String cT, uint n, uint d)
            {
                // Reverse of the 24-to-32 packing: four little-endian chars form the value, and
                // only its low three bytes are kept after exponentiation.
                UInt32 temp = rsa32((UInt32)cT[0] | ((UInt32)cT[1] << 8) | ((UInt32)cT[2] << 16) | ((UInt32)cT[3] << 24), n, d);
                StringBuilder result = new StringBuilder();
                result.Append((Char)(temp & 0xFF));
                result.Append((Char)((temp & 0xFF00) >> 8));
                result.Append((Char)((temp & 0xFF0000) >> 16));
                return result.ToString();
            }

            static string rsa_encode(String pT, uint n, uint e)
            {
                StringBuilder result = new StringBuilder(pT.Length / 3 * 4);
                // Input length must be a multiple of 3, or the last Substring call throws.
                for (int i = 0; i < pT.Length; i += 3)
                {
                    result.Append(rsa_encode24_2_32(pT.Substring(i, 3), n, e));
                }
                return result.ToString();
            }

            static string rsa_decode(String cT, uint n, uint d)
            {
                StringBuilder result = new StringBuilder(cT.Length / 4 * 3);
                // Input length must be a multiple of 4; VerifySN passes 16 chars and gets 12 back.
                for (int i = 0; i < cT.Length; i += 4)
                {
                    result.Append(rsa_decode32_2_24(cT.Substring(i, 4), n, d));
                }
                return result.ToString();
            }
        }

        #endregion RSACodec

        #region Public Properties

        /// <summary>
        /// 获取过期类型
        /// </summary>
        public static RegExpireType ExpireType
        {
            get { return expireType; }
        }

        /// <summary>
        /// 获取产品的过期时间点
        /// </summary>
        public static DateTime ExpireTime
        {
            get { return expireTime; }
        }

        /// <summary>
        /// 获取产品是否过期
        /// </summary>
        public static bool Expired
        {
            // Calls GetDaysLeft or GetTimesLeft, which can write the registry.
            get { return GetExpired(); }
        }

        /// <summary>
        /// 获取产品是否已经注册过
        /// </summary>
        public static bool Registered
        {
            // Each read reruns code verification, and a failed check clears regCode, so later
            // reads return false without decoding again.
            get { return GetRegistered(); }
        }

        /// <summary>
        /// 获取产品的剩余天数
        /// 对基于次数方式的产品，获取的是剩余次数
        /// </summary>
        public static int DaysLeft
        {
            // In Time mode, reading this may rebase expireTime and save it.
            get { return GetDaysLeft(); }
        }

        /// <summary>
        /// 获取产品的剩余次数
        /// </summary>
        public static int TimesLeft
        {
            get { return GetTimesLeft(); }
        }

        /// <summary>
        /// 过期后产品是否强行停止
        /// </summary>
        public static bool Timebomb
        {
            get { return timebomb; }
            set { timebomb = value; }
        }

        /// <summary>
        /// 是否检查修改过系统时间导致重新计数
        /// </summary>
        public static bool CheckTamper
        {
            get { return checkTamper; }
            set { checkTamper = value; }
        }

        /// <summary>
        /// 获取已经注册的产品用的Email
        /// </summary>
        public static String Email
        {
            get { return email; }
        }

        /// <summary>
        /// 返回注册产品的名称
        /// </summary>
        public static String Product
        {
            get { return product; }
        }

        /// <summary>
        /// 返回产品的注册码
        /// </summary>
        public static String RegCode
        {
            get { return regCode; }
        }

        /// <summary>
        /// 返回基于次数方式产品的剩余次数
        /// </summary>
        public static Int32 Days
        {
            // Returns the configured trial length passed to Init, not the remaining amount.
            get { return expireCount; }
        }

        /// <summary>
        /// 是否启用兼容的注册表存储方式，用于向老版本兼容
        /// </summary>
        public static bool CompatibleRegStore
        {
            get { return compatibleRegStore; }
            set { compatibleRegStore = value; }
        }

        #endregion Public Properties

        #region Methods

        /// <summary>
        /// 清空注册相关信息
        /// </summary>
        private static void ClearLicenseInfo()
        {
            // Only the code is cleared; email and product keep their values.
            regCode = String.Empty;
        }

        /// <summary>
        /// 检测系统是否有篡改试用时间的嫌疑
        /// </summary>
        /// <returns></returns>
        private static bool CheckClockTampered()
        {
            bool result = false;

            if (checkTamper)
            {
                // 增加判断：当前时间和过期时间的差值是否大于倒流情况下的记录值
                if (expireTime.Subtract(DateTime.Today).Days > lastCountDown)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 获取剩余天数
        /// </summary>
        /// <returns></returns>
        private static int GetDaysLeft()
        {
            int daysLeft = 0;
            if (expireType == RegExpireType.Time)
            {
                // When tampering is flagged, ts.Days exceeds lastCountDown by the same test, so
                // the remaining days become 0.
                bool flag = CheckClockTampered();
                if (flag)
                {
                    TimeSpan ts = expireTime.Subtract(DateTime.Today);
                    if (ts.Days > lastCountDown)
                    {
                        daysLeft = 0;
                    }
                    else
                    {
                        daysLeft = Math.Min(ts.Days, lastCountDown);
                        if (daysLeft < 0)
                            daysLeft = 0;
                    }
                }
                else if (!Registered && timebomb)
                {
                    daysLeft = expireTime.Subtract(DateTime.Today).Days;
                    if (daysLeft < 0)
                        daysLeft = 0;
                }
                else
                {
                    // 注册用户不提示剩余时间
                    daysLeft = -1;
                }

                // save modified expireTime
                if ((daysLeft != -1) && (flag || daysLeft != lastCountDown))
                {
                    lastCountDown = daysLeft;
                    expireTime = DateTime.Today.AddDays(lastCountDown);
                    SaveRegistryValues();
                }
            }
            else
            {
                // GetDaysLeft and GetTimesLeft each hand over only for the other expire type, so
                // the pair does not recurse endlessly.
                daysLeft = GetTimesLeft();
            }

            return daysLeft;
        }

        /// <summary>
        /// 获取剩余次数
        /// </summary>
        /// <returns></returns>
        private static int GetTimesLeft()
        {
            int timesLeft = 0;

            if (expireType == RegExpireType.Time)
            {
                timesLeft = GetDaysLeft();
            }
            else
            {
                timesLeft = lastCountDown;
            }

            return timesLeft;
        }

        /// <summary>
        /// 获取是否已经过期
        /// </summary>
        /// <returns></returns>
        private static bool GetExpired()
        {
            if (expireType == RegExpireType.Time)
            {
                return GetDaysLeft() <= 0;
            }
            return GetTimesLeft() <= 0;
        }

        /// <summary>
        /// 获取是否注册
        /// </summary>
        /// <returns></returns>
        private static bool GetRegistered()
        {
            if (!String.IsNullOrEmpty(regCode))
            {
                // The stored code is checked with an empty version string, matching the one
                // DoRegistration uses.
                bool result = RSAKeyCodec.VerifySN(keyn, keyd, regCode, email, product, string.Empty);
                if (!result)
                {
                    ClearLicenseInfo();
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// 设置未注册状态
        /// </summary>
        private static void SetUnregistered()
        {
            ClearLicenseInfo();

            // 不同的有效期计算方式，Count方式多一天
            if (expireType == RegExpireType.Count)
            {
                expireTime = DateTime.Today.AddDays(expireCount + 1);
            }
            else if (timebomb)
            {
                expireTime = DateTime.Today.AddDays(expireCount);
            }
            else
            {
                expireTime = new DateTime();
            }

            // The countdown restarts at the full configured length and is saved at once.
            lastCountDown = expireCount;

            SaveRegistryValues();
        }

        /// <summary>
        /// 加载注册表信息
        /// </summary>
        private static void LoadRegistryValues()
        {
            // 检查GUID合法性
            if (!ValidateGUID(progGuid))
                return;

            string keyName;
            RegistryKey pKey = null;

            //兼容老版本
            if (compatibleRegStore)
            {
                keyName = string.Format(@"CLSID\{0}\{1}", progGuid, "Info");
                pKey = Registry.ClassesRoot.OpenSubKey(keyName, false);
            }

            if (pKey == null)
            {
                keyName = string.Format(@"Software\Classes\CLSID\{0}\{1}", progGuid, "Info");
                pKey = Registry.CurrentUser.OpenSubKey(keyName, false);
            }

            if (pKey != null)
            {
                using (pKey)
                {
                    // The struct is stored as one binary value named "Data".
                    byte[] pBytes = pKey.GetValue("Data") as byte[];
                    if (pBytes != null)
                    {
                        RegInfo pInfo = new RegInfo();
                        try
                        {
                            // Marshal.Copy needs at least size bytes in the stored value, or it
                            // throws.
                            int size = Marshal.SizeOf(pInfo);
                            IntPtr pMem = Marshal.AllocHGlobal(size);
                            Marshal.Copy(pBytes, 0, pMem, size);
                            pInfo = (RegInfo)Marshal.PtrToStructure(pMem, typeof(RegInfo));
                            Marshal.FreeHGlobal(pMem);
                        }
                        catch (Exception)
                        {
                            SetUnregistered();
                        }

                        regCode = pInfo.RegCode;
                        email = pInfo.Email;
                        product = pInfo.Product;
                        // ExpireTime holds a DateTime.ToBinary value.
                        expireTime = DateTime.FromBinary(pInfo.ExpireTime);
                        lastCountDown = pInfo.LastCountDown;

                        // 检查注册信息中注册类型和计数方式是否匹配
                        if ((int)expireType != pInfo.LicenseType)
                        {
                            pKey.Close();
                            SetUnregistered();
                        }
                    }
                    else
                    {
                        SetUnregistered();
                    }
                }
            }
            else
            {
                SetUnregistered();
            }
        }

        /// <summary>
        /// 将结构体数据存入注册表
        /// </summary>
        private static void SaveRegistryValues()
        {
            // 检查GUID合法性
            if (!ValidateGUID(progGuid))
                return;

            string keyName;
            RegistryKey pKey = null;

            // Failures on the classes-root key are swallowed, so the current-user key is used
            // instead.
            if (compatibleRegStore)
            {
                try
                {
                    keyName = string.Format(@"CLSID\{0}\{1}", progGuid, "Info");
                    pKey = Registry.ClassesRoot.OpenSubKey(keyName, true);
                    if (pKey == null)
                    {
                        pKey = Registry.ClassesRoot.CreateSubKey(keyName);
                    }
                }
                catch (Exception)
                {
                }
            }
            if (pKey == null)
            {
                keyName = string.Format(@"Software\Classes\CLSID\{0}\{1}", progGuid, "Info");
                pKey = Registry.CurrentUser.OpenSubKey(keyName, true);

                if (pKey == null)
                {
                    pKey = Registry.CurrentUser.CreateSubKey(keyName);
                }
            }

            if (pKey != null)
            {
                using (pKey)
                {
                    RegInfo pInfo = new RegInfo();

                    pInfo.LicenseType = (int)expireType;
                    pInfo.RegCode = regCode;
                    pInfo.Email = email;
                    pInfo.Product = product;

                    // Reading Registered verifies the code here, and a failed check can clear
                    // regCode in memory after it was copied into pInfo.
                    if (!Registered)
                    {
                        pInfo.ExpireTime = expireTime.ToBinary();
                        if (RegExpireType.Time == expireType)
                        {
                            if (!CheckClockTampered())
                            {
                                // Without tampering, the stored count is recomputed as whole days
                                // from today to expireTime.
                                pInfo.LastCountDown = expireTime.Subtract(DateTime.Today).Days;
                            }
                            else
                            {
                                pInfo.LastCountDown = lastCountDown;
                            }
                        }
                        else
                        {
                            pInfo.LastCountDown = lastCountDown;
                        }
                    }
                    else
                    {
                        // A registered product stores zero time and count.
                        pInfo.ExpireTime = 0;
                        pInfo.LastCountDown = 0;
                    }

                    try
                    {
                        int size = Marshal.SizeOf(pInfo);

                        IntPtr pMem = Marshal.AllocHGlobal(size);
                        // Serialises the struct through unmanaged memory into a byte array of the
                        // marshalled size; any failure is swallowed and nothing is written.
                        Marshal.StructureToPtr(pInfo, pMem, false);
                        byte[] buffer = new byte[size];
                        Marshal.Copy(pMem, buffer, 0, size);
                        Marshal.FreeHGlobal(pMem);

                        pKey.SetValue("Data", (object)buffer, RegistryValueKind.Binary);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 判断是否为合法的HEX字符
        /// </summary>
        /// <param name="alphaNumChar"></param>
        /// <returns></returns>
        private static bool IsHex(Char alphaNumChar)
        {
            bool result = false;
            // Accepts digits, A to F, a to f, and also the uppercase range P to Y.
            if ((alphaNumChar >= '0' && alphaNumChar <= '9') ||
                (alphaNumChar >= 'A' && alphaNumChar <= 'F') ||
                (alphaNumChar >= 'P' && alphaNumChar <= 'Y') ||
                (alphaNumChar >= 'a' && alphaNumChar <= 'f'))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 验证GUID格式，格式：{DFDDF4AC-C62F-4777-B0BD-4D0E09D9142E}
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private static bool ValidateGUID(string guid)
        {
            // Exactly 38 chars: '{' at 0, '-' at 9, 14, 19 and 24, '}' at 37, and IsHex chars
            // everywhere else.
            if (String.IsNullOrEmpty(guid) || guid.Length != GUIDLENGTH)
            {
                return false;
            }

            int i = 0;
            foreach (char c in guid)
            {
                switch (i)
                {
                    case 0:
                        {
                            if (c != '{')
                                return false;
                        }
                        break;
                    case 9:
                    case 14:
                    case 19:
                    case 24:
                        {
                            if (c != '-')
                                return false;
                        }
                        break;
                    case 37:
                        {
                            if (c != '}')
                                return false;
                        }
                        break;
                    default:
                        {
                            if (!IsHex(c))
                                return false;
                        }
                        break;
                }

                ++i;
            }

            return true;
        }

        /// <summary>
        /// 初始化，基于时间过期方式，有效期30天
        /// </summary>
        /// <param name="keyn"></param>
        /// <param name="keyd"></param>
        /// <param name="progGuid"></param>
        public static void Init(uint keyn, uint keyd, string progGuid)
        {
            // Time mode with a 30-day trial.
            Init(keyn, keyd, progGuid, RegExpireType.Time, 30);
        }

        /// <summary>
        /// 初始化，基于时间计算过期方式
        /// </summary>
        /// <param name="keyn">通过公钥</param>
        /// <param name="keyd">通过私钥</param>
        /// <param name="progGuid">产品GUID</param>
        /// <param name="days">有效期天数或次数</param>
        public static void Init(uint keyn, uint keyd, string progGuid, int days)
        {
            Init(keyn, keyd, progGuid, RegExpireType.Time, days);
        }

        /// <summary>
        /// 初始化注册
        /// </summary>
        /// <param name="expireType">过期计算方式</param>
        /// <param name="expire">过期天数或次数</param>
        /// <param name="keyn">公钥</param>
        /// <param name="keyd">私钥</param>
        /// <param name="progGuid">产品GUID</param>
        public static void Init(uint keyn, uint keyd, string progGuid, RegExpireType expireType, int expire)
        {
            // The keys are stored before the GUID check, so a null or empty GUID updates the keys
            // but leaves the previous GUID and settings in place.
            RecoveritLocalRegister.keyn = keyn;
            RecoveritLocalRegister.keyd = keyd;

            if (String.IsNullOrEmpty(progGuid))
                return;

            // A GUID shorter than 38 chars makes Substring throw; longer values are cut to 38.
            RecoveritLocalRegister.progGuid = progGuid.Substring(0, GUIDLENGTH);
            RecoveritLocalRegister.expireType = expireType;

            expireCount = expire;

            // Must run after the fields above are set, because loading compares the stored license
            // type with expireType and may reset using expireCount.
            LoadRegistryValues();
        }

        /// <summary>
        /// 初始化注册
        /// </summary>
        /// <param name="expireType">过期计算方式</param>
        /// <param name="expire">过期天数或次数</param>
        /// <param name="keyn">公钥</param>
        /// <param name="keyd">私钥</param>
        /// <param name="progGuid">产品GUID</param>
        public static void Init(string keyn, string keyd, string progGuid, RegExpireType expireType, int expire)
        {
            uint tmpKeyn = uint.Parse(keyn, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowHexSpecifier);
            uint tmpKeyd = uint.Parse(keyd, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowHexSpecifier);

            Init(tmpKeyn, tmpKeyd, progGuid, expireType, expire);
        }

        /// <summary>
        /// 进行注册
        /// </summary>
        /// <param name="email">用来注册的邮箱</param>
        /// <param name="product">产品</param>
        /// <param name="regCode">注册码</param>
        /// <returns>注册成功或失败</returns>
        public static bool DoRegistration(string email, string product, string regCode)
        {
            // The email must be 1 to 50 chars; minChars is -1, so only the empty check sets the
            // lower bound.
            if (String.IsNullOrEmpty(email) ||
                email.Length > maxChars ||
                email.Length < minChars ||
                String.IsNullOrEmpty(regCode))
            {
                return false;
            }

            // Waits at least about one second in 100 ms sleeps before verifying.
            uint startTick = (uint)Environment.TickCount;
            do
            {
                Thread.Sleep(100);
            }
            while ((uint)Environment.TickCount < startTick + 1000);

            bool result = RSAKeyCodec.VerifySN(keyn, keyd, regCode, email, product, string.Empty);
            if (result)
            {
                // State is saved only on success; a failed attempt leaves the earlier registration
                // untouched.
                RecoveritLocalRegister.regCode = regCode;
                RecoveritLocalRegister.email = email;
                RecoveritLocalRegister.product = product;
                SaveRegistryValues();
            }

            return result;
        }

        /// <summary>
        /// 设置为未注册状态
        /// </summary>
        public static void DoUnregistered()
        {
            SetUnregistered();
        }

        /// <summary>
        /// 使用后减
        /// </summary>
        public static void Save()
        {
            // Count mode uses one unit per call and stops at 0; Time mode only saves.
            if (expireType == RegExpireType.Count)
            {
                if (lastCountDown > 0)
                    lastCountDown -= 1;
            }

            SaveRegistryValues();
        }

        /// <summary>
        /// 延长期限
        /// </summary>
        /// <param name="daysOfGrace">延长的天数或使用次数</param>
        public static void SaveGrace(int daysOfGrace)
        {
            if (expireType == RegExpireType.Count)
            {
                // A negative value shortens the remaining count.
                lastCountDown += daysOfGrace;
            }
            else
            {
                expireTime = expireTime.AddDays(daysOfGrace);
                // Recomputing lastCountDown keeps the tamper check consistent with the moved
                // expiry date.
                lastCountDown = expireTime.Subtract(DateTime.Today).Days;
            }

            SaveRegistryValues();
        }

        #endregion Methods
    }
}
