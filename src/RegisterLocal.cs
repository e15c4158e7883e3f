/*
 * Runs at startup to reconcile registration with ini files in the application base directory. A
 * one-shot pre-registration ini either requests a reset to an unregistered trial or supplies an
 * email and code. First, each configured key pair is tried against the code already stored in the
 * registry; only if none validates is the file's code tried. Key pairs and the product GUID come
 * from a second ini with a System section and Group0 to Group5. A successful registration is
 * copied into reginfo.ini.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Syromex.LocalRegister
{
    /// <summary>
    /// Thin wrapper over the kernel32 private-profile functions for one file path set at
    /// construction.
    /// </summary>
    public class IniFile
    {
        public string Path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, Byte[] retVal, int size, string filePath);

        public IniFile(string path)
        {
            Path = path;
        }

        public void IniWriteValue(string section, string key, string iValue)
        {
            WritePrivateProfileString(section, key, iValue, Path);
        }

        /// <summary>
        /// Reads at most 254 chars. A missing or empty value returns defaultValue, which is null
        /// unless given.
        /// </summary>
        public string IniReadValue(string section, string key, string defaultValue = null)
        {
            var retVal = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", retVal, 255, Path);
            string sValue = retVal.ToString();
            if (string.IsNullOrEmpty(sValue))
            {
                return defaultValue;
            }
            return sValue;
        }

        /// <summary>
        /// An empty value returns the default; non-numeric text makes Convert.ToInt32 throw.
        /// </summary>
        public int IniReadValue(string section, string key, int defaultValue)
        {
            var retVal = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", retVal, 255, Path);
            string sValue = retVal.ToString();
            if (string.IsNullOrEmpty(sValue))
            {
                return defaultValue;
            }
            return System.Convert.ToInt32(sValue);
        }

        public Byte[] IniReadValues(string section, string key)
        {
            // A new byte array is zeroed, so unread positions stay 0.
            var retVal = new Byte[255];
            GetPrivateProfileString(section, key, "", retVal, 255, Path);
            return retVal;
        }
    }

    public static class LocalRegiser
    {
        public static void DoRegisterModule()
        {
            string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prereginfo.ini");
            IniFile header = new IniFile(module);
            // Only "1" triggers the reset; a missing file or value proceeds normally.
            string UnRegister = header.IniReadValue("PreReginfo", "UnRegister"); // 0、不需要重新注册 1、需要重新注册
            if (UnRegister == "1")
            {
                DoUnRegister();
                // File.Delete does not throw when the file is absent.
                File.Delete(module);
                return;
            }
            // Empty email and code mean only stored registry codes are checked, because
            // DoRegistration is reached only with both values non-empty.
            if (CheckRegisterModule("", "")) //先试试本地的注册吧，没有的话再通过文件注册
            {
                return;
            }
            string strEmail = header.IniReadValue("PreReginfo", "Email");
            string strCode = header.IniReadValue("PreReginfo", "Code");
            // The result is ignored and the file is deleted anyway, so a failed code is not tried
            // again on the next start.
            CheckRegisterModule(strEmail, strCode);
            File.Delete(module);
            return;
        }

        /// <summary>
        /// 进行注册
        /// </summary>
        /// <param name="strEmail">用来注册的邮箱</param>
        /// <param name="strCode">注册码</param>
        /// <returns>注册成功或失败</returns>
        private static bool CheckRegisterModule(string strEmail, string strCode)
        {
            try
            {
                string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveUpdate.ini");
                IniFile header = new IniFile(module);

                // Used as the product GUID for Init; fewer than 38 chars throws inside Init, which
                // ends in the catch below.
                string strSoftID = header.IniReadValue("System", "ProID");
                bool bEmpty = true;
                // A group counts as configured only when both of its values are nonzero.
                for (int i = 0; i < 6; i++)
                {
                    string strGroup = String.Format("Group{0}", i);
                    int intKeyN = header.IniReadValue(strGroup, "Value1", 0);
                    int intKeyD = header.IniReadValue(strGroup, "Value2", 0);

                    if (intKeyN != 0 && intKeyD != 0) // 各有一个不为空，则说明不为空
                    {
                        bEmpty = false;
                        break;
                    }
                }
                if (bEmpty) // group都为空
                {
                    int intValueN = header.IniReadValue("System", "Value1", 0);
                    int intValueD = header.IniReadValue("System", "Value2", 0);
                    // Days 0 selects Time mode with a zero-length trial; a negative ini value
                    // wraps in the uint cast.
                    RecoveritLocalRegister.Init((uint)intValueN, (uint)intValueD, strSoftID, 0);

                    if (RecoveritLocalRegister.Registered)
                    {
                        IniFile Iniheader = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reginfo.ini"));
                        Iniheader.IniWriteValue("Reginfo", "Email", RecoveritLocalRegister.Email);
                        Iniheader.IniWriteValue("Reginfo", "Code", RecoveritLocalRegister.RegCode);
                        return true;
                    }

                    // 正常来说应该所有的都注册不上
                    if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(strCode))
                    {
                        // Product is empty, so no product mask is applied; Registered is then
                        // checked again instead of the return value.
                        RecoveritLocalRegister.DoRegistration(strEmail, string.Empty, strCode);

                        if (RecoveritLocalRegister.Registered)
                        {
                            IniFile Iniheader = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reginfo.ini"));
                            Iniheader.IniWriteValue("Reginfo", "Email", RecoveritLocalRegister.Email);
                            Iniheader.IniWriteValue("Reginfo", "Code", RecoveritLocalRegister.RegCode);
                            return true;
                        }
                    }
                    return false;
                }

                // The loop starts at Group1; Group0 only affects the emptiness test above.
                for (int i = 1; i < 6; i++)
                {
                    string strGroup = String.Format("Group{0}", i);
                    int intKeyN = header.IniReadValue(strGroup, "Value1", 0);
                    int intKeyD = header.IniReadValue(strGroup, "Value2", 0);

                    if (intKeyN == 0 || intKeyD == 0) // 有一个为空则跳过
                    {
                        continue;
                    }

                    // Every pair reloads the same GUID's registry entry, so the stored code is
                    // tested against each pair in turn, and the first pair that validates wins.
                    RecoveritLocalRegister.Init((uint)intKeyN, (uint)intKeyD, strSoftID, 0);

                    if (RecoveritLocalRegister.Registered)
                    {
                        IniFile Iniheader = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reginfo.ini"));
                        Iniheader.IniWriteValue("Reginfo", "Email", RecoveritLocalRegister.Email);
                        Iniheader.IniWriteValue("Reginfo", "Code", RecoveritLocalRegister.RegCode);
                        return true;
                    }

                    // 正常来说应该所有的都注册不上
                    if (!string.IsNullOrEmpty(strEmail) && !string.IsNullOrEmpty(strCode))
                    {
                        RecoveritLocalRegister.DoRegistration(strEmail, string.Empty, strCode);

                        if (RecoveritLocalRegister.Registered)
                        {
                            IniFile Iniheader = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reginfo.ini"));
                            Iniheader.IniWriteValue("Reginfo", "Email", RecoveritLocalRegister.Email);
                            Iniheader.IniWriteValue("Reginfo", "Code", RecoveritLocalRegister.RegCode);
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no pair validates or any step throws.
            return false;
        }

        /// <summary>
        /// Loads the registry entry with the System key pair, then resets it to a zero-day trial
        /// and saves; any exception is swallowed.
        /// </summary>
        private static void DoUnRegister()
        {
            // 解指定ID
            try
            {
                string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveUpdate.ini");
                IniFile header = new IniFile(module);
                string strSoftID = header.IniReadValue("System", "ProID");
                int intValueN = header.IniReadValue("System", "Value1", 0);
                int intValueD = header.IniReadValue("System", "Value2", 0);

                // 清除本地ID的注册表
                RecoveritLocalRegister.Init((uint)intValueN, (uint)intValueD, strSoftID, 0);
                RecoveritLocalRegister.DoUnregistered();
            }
            catch
            {
            }
        }
    }
}
