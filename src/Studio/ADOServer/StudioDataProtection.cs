using System;
using Studio.ADOServer.DB;
using System.Runtime.InteropServices;
using Studio.ADOServer.Miscellaneous;
using Studio.ADOServer.ADO;
using System.Text;
using System.IO;

namespace Studio.ADOServer
{
    public class StudioDataProtection
    {
        private static string _AppPath;
        /// <summary>
        /// Set whenever AppPath or Enabled changes value, and cleared by Init only once the library
        /// reports it is enabled.
        /// </summary>
        private static bool _RequiresInit = true;
        static readonly object mutex = new Object();

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern bool DPInitialize(int wndParent, String dataProtectionFilePath, bool showDialog);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern bool DPConfigure(IntPtr wndParent);

        /// <summary>
        /// The result is written into the StringBuilder, up to max characters; callers ignore the
        /// returned pointer.
        /// </summary>
        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DPUnprotect(String encrypted, StringBuilder decrypted, int max);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DPDeobfuscate(String encrypted, StringBuilder decrypted, int max);

        [DllImport("StudioDataProtection.dll", CharSet = CharSet.Unicode)]
        private static extern bool DPIsEnabled();

        internal static String AppPath
        {
            get
            {
                return _AppPath;
            }
            set
            {
                lock (mutex)
                {
                    if (value != _AppPath)
                        _RequiresInit = true;
                    _AppPath = value;
                }
            }
        }

        /// <summary>
        /// Writing this public field directly skips the setter, so it doesn't mark
        /// reinitialization.
        /// </summary>
        public static bool _Enabled = false;
        internal static bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                lock (mutex)
                {
                    if (_Enabled != value)
                        _RequiresInit = true;
                    _Enabled = value;
                }
            }
        }

        public String SetDataProtection(String encryptedValidation)
        {
            String encryptedValidationAux;
            encryptedValidationAux = encryptedValidation;
            #region Deobfuscate expiration date
            StringBuilder decryptBufferDeobfuscate = new StringBuilder(encryptedValidation.Length + 32);
            decryptBufferDeobfuscate.Append("Error to remove obfuscation");
            DPDeobfuscate(encryptedValidation, decryptBufferDeobfuscate, encryptedValidation.Length + 31);
            String encryptedValidationDeobfuscate = decryptBufferDeobfuscate.ToString();
            if (encryptedValidationDeobfuscate.CompareTo("Error to remove obfuscation") != 0)
                encryptedValidationAux = encryptedValidationDeobfuscate;
            #endregion
            if (encryptedValidationAux.Equals("Data Protection"))
            {
                Enabled = false;
                return encryptedValidationAux;
            }
            Enabled = true;
            return Decrypt(encryptedValidation);
        }
        public String Decrypt(String encrypted)
        {
            lock (mutex)
            {
                String decrypted = encrypted;
                #region Deobfuscate
                StringBuilder decryptBufferDeobfuscate = new StringBuilder(encrypted.Length + 32);
                decryptBufferDeobfuscate.Append("Error to remove obfuscation");
                DPDeobfuscate(encrypted, decryptBufferDeobfuscate, encrypted.Length + 31);
                decrypted = decryptBufferDeobfuscate.ToString();
                // A buffer still holding the sentinel is logged as an error, and processing
                // continues with the buffer's content.
                if (decrypted.CompareTo("Error to remove obfuscation") == 0)
                {
                    StDB.Log(LogType.error, "Error to remove obfuscation");
                }
                #endregion
                // Runs before DPIsEnabled so the library is initialized when protection has just
                // been switched on.
                Init(false);
                if (Enabled && DPIsEnabled())
                {
                    StringBuilder decryptBuffer = new StringBuilder(encrypted.Length + 32);
                    DPUnprotect(decrypted,decryptBuffer, decrypted.Length +31);
                    decrypted = decryptBuffer.ToString();
                    // An empty result is logged as an error and the empty string is returned.
                    if(decrypted.Length == 0)
                        StDB.Log(LogType.error, "Error to unprotect data");
                }
                return decrypted;
            }

        }

        public bool HasDataProtection()
        {
            lock (mutex)
            {
                Init(false);
                return DPIsEnabled();
            }
        }

        public bool Configure()
        {
            lock (mutex)
            {
                // config true forces reinitialization into the application-data folder before the
                // native configuration call.
                Init(true);
                return DPConfigure(IntPtr.Zero);
            }
        }

        private void Init(bool config)
        {
            // Runs when forced, or when initialization is pending and protection is on.
            // Short-circuiting skips the DPInitialize call on AppPath when config is true or
            // AppPath is null.
            if (config || (_RequiresInit && Enabled))
            {
                bool initBad = (config || (AppPath == null) || (DPInitialize(0, AppPath, false) == false));
                // Also reinitialize if it notices data protection is no longer enabled
                if ((Enabled && !DPIsEnabled()) || initBad)
                {
                    // For example, with AppPath null and Enabled true, initBad is true and the
                    // library is initialized on the application-data subfolder, created first if
                    // absent.
                    String dataFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    dataFilePath = Path.Combine(dataFilePath, "Studio ADO Gateway");

                    // CreateDirectory will create all required directories
                    if (!Directory.Exists(dataFilePath))
                        Directory.CreateDirectory(dataFilePath);

                    DPInitialize(0, dataFilePath, false);
                }
                // While the library still reports disabled, _RequiresInit stays true and every
                // later call retries.
                if (DPIsEnabled())
                    _RequiresInit = false;
            }
        }
    }
}
