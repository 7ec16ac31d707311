using System;
using System.Text;
using Microsoft.Win32;

namespace appupdatercore.utility
{
    /// <summary>
    /// Reads the raw SMBIOS structure table that Windows keeps in the registry. Each structure is a
    /// formatted area (type, length, handle, fields) followed by its strings, each NUL-terminated,
    /// the set ending in a double NUL.
    /// </summary>
    public class SMBIOSManager
    {
        private const string DataKey = "SYSTEM\\CurrentControlSet\\Services\\mssmbios\\Data";
        private const int HeaderLength = 8;
        private const byte SystemInformationType = 1;
        private const byte EndOfTableType = 127;

        private readonly byte[] _data;

        private SMBIOSManager(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Returns null when the table can't be had.
        /// </summary>
        public static SMBIOSManager Load()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DataKey))
                {
                    byte[] data = key == null ? null : key.GetValue("SMBiosData") as byte[];
                    if (data == null || data.Length <= HeaderLength)
                    {
                        Logger.Instance.Info("SMBIOSManager: no SMBIOS table");
                        return null;
                    }
                    return new SMBIOSManager(data);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SMBIOSManager.Load failed: " + e.Message);
                return null;
            }
        }

        public string T1_Manufacturer()
        {
            return GetSystemInformationString(4);
        }

        public string T1_Product()
        {
            return GetSystemInformationString(5);
        }

        /// <summary>
        /// Reads the string whose 1-based index is stored at the given offset of the type 1
        /// structure; null when there is no such structure or string.
        /// </summary>
        private string GetSystemInformationString(int offset)
        {
            int position = HeaderLength;
            while (position + 4 <= _data.Length)
            {
                byte type = _data[position];
                byte length = _data[position + 1];
                int strings = position + length;
                if (type == SystemInformationType)
                {
                    return offset < length ? GetString(strings, _data[position + offset]) : null;
                }
                if (type == EndOfTableType || length < 4)
                {
                    return null;
                }

                position = strings;
                while (position + 1 < _data.Length && (_data[position] != 0 || _data[position + 1] != 0))
                {
                    position++;
                }
                position += 2;
            }
            return null;
        }

        private string GetString(int position, int index)
        {
            for (int i = 1; position < _data.Length && _data[position] != 0; i++)
            {
                int end = Array.IndexOf(_data, (byte)0, position);
                if (end < 0)
                {
                    end = _data.Length;
                }
                if (i == index)
                {
                    return Encoding.ASCII.GetString(_data, position, end - position);
                }
                position = end + 1;
            }
            return null;
        }
    }
}
