/*
 * Wraps raw advapi32 registry calls around one open key handle per instance. A caller opens a key
 * in a chosen registry view, reads or writes string and DWORD values through it, then closes it.
 * The handle lives in _mhKey, and every value method first checks that it is nonzero, returning 1
 * when it is not. All methods pass back the Win32 status code, where 0 means success. The static
 * helpers build their own instances: GetSubKeys lists a key's direct subkeys, and QueryKey walks
 * those subkeys for one whose name and string value pass given filters, then falls back to the key
 * itself.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;

namespace SCCMConfig.DAL
{
    /// <summary>
    /// Call Close before pointing an instance at another key, since Open writes the new handle
    /// straight into _mhKey.
    /// </summary>
    public class RegistryInterface 
    {
        public static readonly string HLocalMachinePrefix = "HKEY_LOCAL_MACHINE\\";
        /// <summary>
        /// Predefined root handles passed as hKeyRoot to Open and to the static helpers.
        /// </summary>
        public static readonly UIntPtr HkeyLocalMachine = new UIntPtr(0x80000002u);
        public static readonly UIntPtr HkeyCurrentUser = new UIntPtr(0x80000001u);

        /// <summary>
        /// Access-right bits that Open combines into the samDesired mask.
        /// </summary>
        public const uint KeyQueryValue = 0x0001;
        public const uint KeySetValue = 0x0002;
        public const uint KeyCreateSubKey = 0x0004;
        public const uint KeyEnumerateSubKeys = 0x0008;
        public const uint KeyNotify = 0x0010;
        public const uint KeyCreateLink = 0x0020;
        /// <summary>
        /// View flags: Open adds KeyWow6464Key to reach the 64-bit view, and KeyWow6432Key selects
        /// the 32-bit view.
        /// </summary>
        public const uint KeyWow6432Key = 0x0200;
        public const uint KeyWow6464Key = 0x0100;
        public const uint ReadControl = 0x00020000;
        public const uint Synchronize = 0x00100000;
        public const uint StandardRightsAll = 0x001F0000;

        public const uint RegOptionNonVolatile = 0x00000000;
        /// <summary>
        /// Limits counted in characters; MaxKeyLength sizes the subkey-name buffer during
        /// enumeration, and MaxPath sizes the class-name buffer.
        /// </summary>
        public const int MaxPath = 260;
        public const int MaxKeyLength = 255;
        public const int MaxValueName = 16383;

        /// <summary>
        /// Read-only mask used by Open when no write access is asked for: 0x1 | 0x8 | 0x10 |
        /// 0x20000 = 0x20019.
        /// </summary>
        public const uint KeyRead = KeyQueryValue | KeyEnumerateSubKeys | KeyNotify | ReadControl;
        /// <summary>
        /// 0x1F0000 &amp; ~0x100000 leaves 0x0F0000, and OR-ing the six key bits (0x3F) gives
        /// 0xF003F, so Synchronize is dropped from the full-access mask.
        /// </summary>
        public const uint KeyAllAccess = (StandardRightsAll & ~Synchronize) | KeyQueryValue | KeySetValue | KeyCreateSubKey | KeyEnumerateSubKeys | KeyNotify | KeyCreateLink;

        #region Win API interface: CODE EXPOSURE
        [DllImport("advapi32.dll")]
        static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, ref uint phkResult);

        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(uint hKey);

        [DllImport("advapi32.dll")]
        static extern int RegCreateKeyEx(UIntPtr hKey,
                        string lpSubKey, uint reserved, string lpClass, uint dwOptions,
                        uint samDesired, uint lpSecurityAttributes, ref uint phkResult, ref uint lpdwDisposition);
        

        /// <summary>
        /// String-buffer overload, used by Read.
        /// </summary>
        [DllImport("advapi32.dll")]
        #pragma warning disable 169
        static extern int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved, ref uint lpType, StringBuilder lpData, ref uint lpcbData);
        #pragma warning restore 169
        
        /// <summary>
        /// Same native entry point taking a byte buffer, used by ReadInt so the raw DWORD bytes can
        /// be decoded.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        static extern int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved, ref uint lpType, byte[] lpData, ref uint lpcbData);
        

        /// <summary>
        /// Unicode string overload used by Write; cbData is a byte count, not a character count.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegSetValueEx(
                            uint hKey,
                            [MarshalAs(UnmanagedType.LPTStr)] string lpValueName,
                            int reserved,
                            RegistryValueKind dwType,
                            [MarshalAs(UnmanagedType.LPTStr)] string lpData,
                            int cbData);

        /// <summary>
        /// Pointer overload used by WriteInt to pass a 4-byte unmanaged buffer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegSetValueEx(
                            uint hKey,
                            [MarshalAs(UnmanagedType.LPTStr)] string lpValueName,
                            int reserved,
                            RegistryValueKind dwType,
                            IntPtr lpData,
                            int cbData);

        /// <summary>
        /// Used by the static helpers only for the subkey count and the value count of the open
        /// key.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern int RegQueryInfoKey(uint hKey,
                        StringBuilder lpClass, ref uint lpcchClass, uint lpReserved,
                        ref uint lpcSubKeys, ref uint lpcbMaxSubKeyLen, ref uint lpcbMaxClassLen, ref uint lpcValues,
                        ref uint lpcbMaxValueNameLen, ref uint lpcbMaxValueLen,
                        ref uint lpcbSecurityDescriptor,
                        ref System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);

        /// <summary>
        /// Fetches one subkey name by index; lpcchName carries the buffer capacity in and the name
        /// length out.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern int RegEnumKeyEx(uint hKey,
                        uint dwIndex,
                        StringBuilder lpName,
                        ref uint lpcchName,
                        uint lpReserved,
                        StringBuilder lpClass,
                        ref uint lpcchClass,
                        ref System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);
        #endregion

        /// <summary>
        /// 0 means no key is open; AmAlive, Close and every read or write rely on this.
        /// </summary>
        private uint _mhKey;

        public uint MhKey
        {
            get { return _mhKey; }
        }

        public RegistryInterface()
        {
             _mhKey = 0;
        }
        
        /// <summary>
        /// Releases a handle the caller never closed once the object is collected.
        /// </summary>
        ~RegistryInterface()
        {
            Close();
        }

        public bool AmAlive()
        {
            return (0 != _mhKey);
        }

        /// <summary>
        /// Returns the Win32 status and stores the opened handle in _mhKey; on failure _mhKey is
        /// not set to a valid handle, so check the return before reading or writing.
        /// </summary>
        public long Open(UIntPtr hKeyRoot, string pszPath, bool create, bool needWritePermissions, bool inWow6432Node)
        {
            uint dwDisposition = 0;
            // Example: a read in the 64-bit view gives 0x20019 | 0x100 = 0x20119.
            uint security = needWritePermissions ? KeyAllAccess : KeyRead;
            // inWow6432Node selects the 32-bit view, otherwise the 64-bit view is asked for.
            security |= inWow6432Node ? KeyWow6432Key : KeyWow6464Key;
            // create key if it not present:
            if (create)
            {
                // RegCreateKeyEx opens the key if it exists and creates it otherwise, non-volatile
                // since dwOptions is 0.
                return RegCreateKeyEx(hKeyRoot, pszPath, 0, null,
                                RegOptionNonVolatile, security, 0, ref _mhKey, ref dwDisposition);
            }
            return RegOpenKeyEx(hKeyRoot, pszPath, 0, security, ref _mhKey);
        }

        public void Close()
        {
            if (_mhKey != 0)
            {
                RegCloseKey(_mhKey);
                // Zeroing makes a second Close, or the finalizer after an explicit Close, do
                // nothing.
                _mhKey = 0;
            }
        }

        /// <summary>
        /// Reads a string value named lpctstrRegKey from the open key; sVal changes only when the
        /// status is 0.
        /// </summary>
        public long Read(string lpctstrRegKey, ref string sVal)
        {
            if (!AmAlive() || String.IsNullOrEmpty(lpctstrRegKey)) return 1;
            uint dataType = 0;
            // dataSize goes in as the buffer size and comes back as the size of the data returned.
            uint dataSize = 2048 - 1;
            StringBuilder data = new StringBuilder(2048);
            long retVal = RegQueryValueEx(_mhKey, lpctstrRegKey, 0, ref dataType, data, ref dataSize);
            if (retVal == 0)
            {
                sVal = data.ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Reads a DWORD value; dataType is overwritten by the API with the stored type.
        /// </summary>
        public long ReadInt(string lpctstrRegKey, ref int sVal)
        {
            if (!AmAlive() || String.IsNullOrEmpty(lpctstrRegKey)) return 1;
            uint dataType = 0x00000004;
                 //REG_DWORD -> A 32-bit number.  
                 //REG_DWORD_LITTLE_ENDIAN -> A 32-bit number in little-endian format. This is equivalent 
                 //to REG_DWORD. (vs REG_DWORD_BIG_ENDIAN)
            uint dataSize = 2048 - 1;
            Byte[] data = new Byte[2048];
            long retVal = RegQueryValueEx(_mhKey, lpctstrRegKey, 0, ref dataType, data, ref dataSize);
            if (retVal == 0)
            {
                // The result comes from the first four returned bytes, read in the machine's byte
                // order.
                sVal = BitConverter.ToInt32(data,0);
            }
            return retVal;
        }

        /// <summary>
        /// Writes sVal as a string value; a null sVal throws from GetByteCount before any registry
        /// call.
        /// </summary>
        public long Write(string lpctstrRegKey, string sVal)
        {
            if (!AmAlive() || String.IsNullOrEmpty(lpctstrRegKey)) return 1;
            // The size is the UTF-16 byte count, for example "abc" gives 6.
            long retVal = RegSetValueEx(_mhKey, lpctstrRegKey, 0, RegistryValueKind.String, sVal, System.Text.Encoding.Unicode.GetByteCount(sVal));
            return retVal;
        }

        /// <summary>
        /// Writes sVal as a DWORD by copying it into unmanaged memory, because this RegSetValueEx
        /// overload takes a pointer.
        /// </summary>
        public long WriteInt(string lpctstrRegKey, int sVal)
        {
            if (!AmAlive() || String.IsNullOrEmpty(lpctstrRegKey)) return 1;
            const int dataSize = 4;
            IntPtr p = Marshal.AllocHGlobal(dataSize);
            Marshal.WriteInt32(p, 0, sVal);
            long retVal = RegSetValueEx(_mhKey, lpctstrRegKey, 0, RegistryValueKind.DWord, p, dataSize);
            // The buffer is freed right after the call, whatever status it returns.
            Marshal.FreeHGlobal(p);
            return retVal;
        }
        #region Public Statics

        /// <summary>
        /// Returns the names of the direct subkeys of the key at keyPath.
        /// </summary>
        /// <param name="hKeyRoot"></param>
        /// <param name="inWow6432Node"></param>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        public static List<string> GetSubKeys(UIntPtr hKeyRoot, bool inWow6432Node, string keyPath)
        { 
            // The list stays empty whenever the key cannot be queried or has no subkeys.
            List<string> subKeyNames = new List<string>();
            RegistryInterface regInterface = new RegistryInterface();
            // The key is opened read-only and the Open status is not checked; a failed open shows
            // up as a failed RegQueryInfoKey below.
            regInterface.Open(hKeyRoot, keyPath, false, false, inWow6432Node);
            
            StringBuilder subKeyNameBuffer = new StringBuilder(RegistryInterface.MaxKeyLength);
            StringBuilder classNameP = new StringBuilder(RegistryInterface.MaxPath);
            uint capacityP = (uint)(RegistryInterface.MaxPath);

            uint cSubKeys = 0;
            uint cbMaxSubKeyLen = 0;
            uint cbMaxClassLen = 0;
            uint cValues = 0;
            uint cbMaxValueNameLen = 0;
            uint cbMaxValueLen = 0;
            uint cbSecurityDescriptor = 0;

            System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

            // Only cSubKeys is used from this call; it bounds the enumeration index.
            long retVal = RegQueryInfoKey(regInterface.MhKey, classNameP, ref capacityP, 0, ref cSubKeys, ref cbMaxSubKeyLen, ref cbMaxClassLen, ref cValues, ref cbMaxValueNameLen, ref cbMaxValueLen, ref cbSecurityDescriptor, ref lastWriteTime);

            uint cchValue = 0;
            if ((retVal == 0) && (cSubKeys > 0))
            {
                for (uint idx = 0; idx < cSubKeys; idx++)
                {
                    // Reset on every pass because RegEnumKeyEx overwrites capacity with the length
                    // of the previous name.
                    uint capacity = RegistryInterface.MaxKeyLength;
                    retVal = RegEnumKeyEx(regInterface.MhKey, idx, subKeyNameBuffer, ref capacity, 0, null, ref cchValue, ref lastWriteTime);
                    // An index that fails to enumerate is skipped, so the list can be shorter than
                    // cSubKeys.
                    if (retVal == 0)
                    {
                        string keyName = subKeyNameBuffer.ToString();
                        subKeyNames.Add(keyName);
                    }
                }
            }
            regInterface.Close();

            return subKeyNames;
        }

        /// <summary>
        /// checkContainString true means use string.Contains, else the names and values must match exactly.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyPath"></param>
        /// <returns></returns>
        public static bool QueryKey(UIntPtr hKeyRoot, bool inWow6432Node, string keyPath, string keyName, bool checkContainString, 
                                    ref string fieldName, ref string fieldValue)
        {
            // Searches keyPath's subkeys in index order and returns true on the first one that
            // passes the name and value filters; on a value match the stored string is written
            // back into fieldValue.
            RegistryInterface regInterface = new RegistryInterface();
            regInterface.Open(hKeyRoot, keyPath, false, false, inWow6432Node);

            // An empty filter matches anything: no keyName accepts every subkey, and no fieldValue
            // accepts any stored value.
            bool isEmptyKeyName = String.IsNullOrEmpty(keyName);
            bool isEmptyFieldName = String.IsNullOrEmpty(fieldName);
            bool isEmptyFieldVal = String.IsNullOrEmpty(fieldValue);
            
            StringBuilder subKeyNameBuffer = new StringBuilder(RegistryInterface.MaxKeyLength);
            StringBuilder classNameP = new StringBuilder(RegistryInterface.MaxPath);
            uint capacityP = (uint)(RegistryInterface.MaxPath);
            
            uint cSubKeys = 0;
            uint cbMaxSubKeyLen = 0;
            uint cbMaxClassLen = 0;
            uint cValues = 0;
            uint cbMaxValueNameLen = 0;
            uint cbMaxValueLen = 0;
            uint cbSecurityDescriptor = 0;

            System.Runtime.InteropServices.ComTypes.FILETIME lastWriteTime = new System.Runtime.InteropServices.ComTypes.FILETIME();

            // cValues counts the values directly under keyPath and drives the fallback after the
            // loop.
            long retVal = RegQueryInfoKey(regInterface.MhKey, classNameP, ref capacityP, 0, ref cSubKeys, ref cbMaxSubKeyLen, ref cbMaxClassLen, ref cValues, ref cbMaxValueNameLen, ref cbMaxValueLen, ref cbSecurityDescriptor, ref lastWriteTime);
            
            uint cchValue = 0;
            if ((retVal == 0) && (cSubKeys > 0))
            {
                for (uint idx = 0; idx < cSubKeys; idx++)
                {
                    uint capacity = RegistryInterface.MaxKeyLength;
                    retVal = RegEnumKeyEx(regInterface.MhKey, idx, subKeyNameBuffer, ref capacity, 0, null, ref cchValue, ref lastWriteTime);
                    if (retVal == 0)
                    {
                        string subKeyName = subKeyNameBuffer.ToString();
                        // Example with checkContainString true: keyName "Agent" accepts subkey
                        // "ClientAgent"; with it false, only "Agent" itself matches.
                        if (isEmptyKeyName || 
                            (!checkContainString && keyName == subKeyName) ||
                            (checkContainString && subKeyName.Contains(keyName)))
                        {
                            // With no fieldName, the first subkey whose name matches is enough.
                            if (isEmptyFieldName) { regInterface.Close(); return true; }
                            string storedValue = null;
                            RegistryInterface regInterface2 = new RegistryInterface();
                            // The subkey is opened by joining keyPath and its name with a
                            // backslash, in the same view as the parent.
                            retVal = regInterface2.Open(hKeyRoot, (keyPath+"\\"+subKeyName), false, false, inWow6432Node);
                            if (retVal == 0)
                            {
                                // fieldName is read as a string; if it is missing or unreadable,
                                // the search moves on to the next subkey.
                                retVal = regInterface2.Read(fieldName, ref storedValue);
                                regInterface2.Close();
                                if (retVal == 0)
                                {
                                    // Example: fieldValue "1.2" with containment on matches a
                                    // stored "1.2.3", and fieldValue then becomes "1.2.3".
                                    if (isEmptyFieldVal || 
                                        (!checkContainString && fieldValue == storedValue) || 
                                        (checkContainString && storedValue.Contains(fieldValue)))
                                    {
                                        fieldValue = storedValue;
                                        regInterface.Close();
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Fallback: when no subkey matched, the key itself is tested, provided it holds any
            // values.
            if (cValues > 0)
            {
                // With no fieldName this returns true even if no subkey name matched keyName.
                if (isEmptyFieldName) { regInterface.Close(); return true; }
                string storedValue = null;
                retVal = regInterface.Read(fieldName, ref storedValue);
                if (retVal == 0)
                {
                    if (isEmptyFieldVal || 
                        (!checkContainString && fieldValue == storedValue) ||
                        (checkContainString && storedValue.Contains(fieldValue)))
                    {
                        fieldValue = storedValue;
                        regInterface.Close();
                        return true;
                    }
                }
            }
            // false leaves fieldValue unchanged.
            regInterface.Close();
            return false;
        }

        #endregion
    }
}
