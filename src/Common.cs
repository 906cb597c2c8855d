/*
 * Holds the app's shared settings, file names and helpers. A Config with the UI language, a
 * hardware fingerprint and saved user accounts is serialized to JSON, XOR-masked byte by byte and
 * written to config.dat, and LoadConfig reverses those steps. The fingerprint comes from WMI, and
 * Config.Verify compares a fresh one with the stored one. LogWrite appends entries to log.dat with
 * the same byte mask, and LogDecrypt unmasks the whole file into log.txt. GetJson fetches and
 * parses a JSON object over HTTP, and Alert shows a localized message through Lang.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace braronix
{
    /// <summary>
    /// A saved sign-in entry that Config keeps in a list; Newtonsoft.Json writes its public fields
    /// by name.
    /// </summary>
    [Serializable]
    public struct UserAccount
    {
        public string Area;
        public string UserName;
        public string Password;
        public string Token;
        public bool RememberPassword;
        public bool AutoSignIn;

        public UserAccount(string area, string username, string password, string token, bool rememberpassword, bool autosignin)
        {
            Area = area;
            UserName = username;
            Password = password;
            Token = token;
            RememberPassword = rememberpassword;
            AutoSignIn = autosignin;
        }
    }

    /// <summary>
    /// Fields start as empty values, so a Config that has not been through Init still serializes
    /// without nulls.
    /// </summary>
    [Serializable]
    public class Config
    {
        public string Language = "";
        public string ComputerFinger = "";
        public List<UserAccount> Users = new List<UserAccount>();

        public void Init()
        {
            // InstalledUICulture is the language of the installed OS, not the user's current
            // setting; Lang.SetLang later reduces names such as zh-CN or zh-HK to a supported one.
            Language = System.Globalization.CultureInfo.InstalledUICulture.Name;
            ComputerFinger = Common.GetComputerFinger();
        }

        /// <summary>
        /// True only when a freshly computed fingerprint equals the stored one exactly; both values
        /// are written to the log before the comparison.
        /// </summary>
        public bool Verify()
        {
            string finger = Common.GetComputerFinger();
            Common.LogWrite("verify finger:" + ComputerFinger + ":" + finger);
            if (finger == ComputerFinger)
            {
                return true;
            }
            return false;
        }
    }

    public class Common
    {
        public const string FILE_CONFIG = "config.dat";
        public const string FILE_SQLLITE = "message.sqlite";
        public const string FILE_LOG = "log.dat";//使用二进制加密的方式保存日志
        public const string FILE_LOG_TXT = "log.txt";//解密后的日志文件
        public const string VERSION_QRMASTER = "1.0.1.6";
        public const string VERSION_MEIZHU = "1.0.1.1";
        public const string VERSION_AGENT = "1.0.0.8";
        public const string SERVER_PORT_QRMASTER = "9900";
        public const string SERVER_PORT_MEIZHU = "9911";
        public const string SERVER_PORT_AGENT = "9922";//客户端 代理服务端口
        public const string SERVER_IP_QRMASTER = "203.0.113.10";
        public const string SERVER_IP_MEIZHU = "203.0.113.20";
        public const string SERVER_IP_AGENT = "203.0.113.10";
        public const string HOST_QRMASTER = "http://qrm.vendor.example/";
        public const string HOST_MEIZHU = "http://www.cloudhost.example/";
        public const string HOST_AGENT = "http://qrm.vendor.example/";

        /// <summary>
        /// Returns null when config.dat is missing and also when reading, unmasking or parsing
        /// fails, so callers cannot tell the two cases apart and must handle null.
        /// </summary>
        public static Config LoadConfig()
        {
            if (!File.Exists(FILE_CONFIG))
            {
                return null;
            }
            else
            {
                Config c = null;
                try
                {
                    byte[] bytes = File.ReadAllBytes(FILE_CONFIG);
                    bytes = DecryptBytes(bytes);
                    string json = System.Text.Encoding.UTF8.GetString(bytes);
                    c = JsonConvert.DeserializeObject<Config>(json);
                }
                catch
                {
                }
                return c;
            }
        }
        /// <summary>
        /// FileMode.Create overwrites any existing config.dat, and the masked JSON written here is
        /// what LoadConfig reads back.
        /// </summary>
        public static void SaveConfig(Config conf)
        {
            string json = JsonConvert.SerializeObject(conf);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            bytes = EncryptBytes(bytes);
            FileStream fs = new FileStream(FILE_CONFIG, FileMode.Create);
            fs.Write(bytes, 0, bytes.Length);
            fs.Close();
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="encrypt_bytes"></param>
        /// <returns></returns>
        public static byte[] EncryptBytes(byte[] encrypt_bytes)
        {
            // Each byte is XORed with one fixed key, so the output has the same length and masking
            // twice restores the input, because (b ^ k) ^ k == b; DecryptBytes therefore does the
            // same work.
            byte seed = 74;
            byte[] encrypt_result_bytes = new byte[encrypt_bytes.Length];
            for (int t = 0; t < encrypt_bytes.Length; t++)
            {
                encrypt_result_bytes[t] = (byte)(encrypt_bytes[t] ^ seed);
            }
            return encrypt_result_bytes;
        }
        public static byte[] DecryptBytes(byte[] decrypt_bytes)
        {
            // Mirror of EncryptBytes with the same key; an empty array gives an empty array.
            byte seed = 74;
            byte[] decrypt_result_bytes = new byte[decrypt_bytes.Length];
            for (int t = 0; t < decrypt_bytes.Length; t++)
            {
                decrypt_result_bytes[t] = (byte)(decrypt_bytes[t] ^ seed);
            }
            return decrypt_result_bytes;
        }

        /// <summary>
        /// 获取硬件指纹
        /// </summary>
        /// <returns></returns>
        public static string GetComputerFinger()
        {
            // Starts as null, but concatenating cpuId turns it into a string; a null cpuId yields
            // an empty string rather than null.
            string finger = null;

            //获取CPUID
            string cpuId = null;
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();
                // Only the first processor is read; a null ProcessorId throws inside the try and
                // is caught, leaving cpuId empty.
                foreach (ManagementObject mo in moc)
                {
                    cpuId = mo.Properties["ProcessorId"].Value.ToString();
                    break;
                }
            }
            catch
            {
                cpuId = "";
            }
            finger += cpuId;
            LogWrite("CpuId:" + cpuId);

            //获取硬盘SN
            string hardDiskId = null;
            // The first disk drive's signature is read for the log only; the returned fingerprint
            // is built from the processor id alone.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                searcher.Query = new SelectQuery("Win32_DiskDrive", "", new string[] { "PNPDeviceID", "Signature" });

                ManagementObjectCollection wds = searcher.Get();
                ManagementObjectCollection.ManagementObjectEnumerator em = wds.GetEnumerator();
                // Any failure while reading the drive or its signature lands in the catch and
                // leaves hardDiskId empty.
                em.MoveNext();
                ManagementBaseObject inst = em.Current;

                hardDiskId = inst.Properties["signature"].Value.ToString().Trim();
            }
            catch
            {
                hardDiskId = "";
            }
            LogWrite("HardDiskId:" + hardDiskId);

            return finger;
        }

        /// <summary>
        /// 弹窗显示提示信息
        /// </summary>
        /// <param name="info_key"></param>
        public static void Alert(string info_key)
        {
            // Shows an empty message when Lang has no resource manager, because GetString then
            // returns an empty string.
            MessageBox.Show(Lang.GetString(info_key));
        }

        /// <summary>
        /// 获取Json返回结果
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static JObject GetJson(string url)
        {
            // Returns null on any failure: network errors, HTTP error statuses (GetResponse throws
            // for those), invalid JSON, or a top-level JSON array whose cast to JObject fails.
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                // A null proxy sends the request directly and skips the system proxy settings.
                request.Proxy = null;
                request.KeepAlive = false;
                request.Method = "GET";
                request.ContentType = "application/json; charset=UTF-8";
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = "BraronixClient";
                response = (HttpWebResponse)request.GetResponse();
                Stream s = response.GetResponseStream();
                StreamReader reader = new StreamReader(s, System.Text.Encoding.UTF8);
                string retString = reader.ReadToEnd();
                reader.Close();
                s.Close();

                return (JObject)JsonConvert.DeserializeObject(retString);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on both the success and the failure path, so the connection is released
                // even when parsing throws.
                if (response != null)
                {
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="info"></param>
        public static void LogWrite(string info)
        {
            FileStream log = null;
            try
            {
                // Each entry is a timestamp line followed by the text, both ending in CRLF.
                info = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + info + "\r\n";
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(info);
                //加密字节流
                bytes = EncryptBytes(bytes);
                // Append creates log.dat if it is absent; errors are swallowed so logging never
                // throws into callers such as GetComputerFinger and Verify.
                log = new FileStream(FILE_LOG, FileMode.Append, FileAccess.Write);
                log.Write(bytes, 0, bytes.Length);
            }
            catch { }
            finally
            {
                if (log != null)
                {
                    log.Close();
                }
            }
        }

        /// <summary>
        /// 将加密日志解密成明文输出
        /// </summary>
        public static void LogDecrypt()
        {
            // Does nothing when there is no log; otherwise log.txt is overwritten with the full
            // unmasked contents.
            if(!File.Exists(FILE_LOG))
            {
                return;
            }
            FileStream log = null;
            try
            {
                Byte[] bytes = File.ReadAllBytes(FILE_LOG);
                //解密
                bytes = DecryptBytes(bytes);
                log = new FileStream(FILE_LOG_TXT, FileMode.Create);
                log.Write(bytes, 0, bytes.Length);
            }
            catch { }
            finally
            {
                if (log != null)
                {
                    log.Close();
                }
            }
        }

    }
}
