using System;
using System.Runtime.InteropServices;
using System.Text;
/// <summary>
/// This class helps us sequentially reading a file by section and then by row and column.
/// Wrapper for the Windows setup INF APIs.
/// </summary>
///
namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    /// <summary>
    /// Owns one native INF handle. A successfully constructed instance always holds an open handle,
    /// and Dispose releases it.
    /// </summary>
    internal class SetupINFReader : IDisposable
    {
        // An INF file is composed of sections.
        // Each section has a name and has several fields.
        // Each field is composed of columns of type string.
        // This class is wrapping the native setup INF APIs.
        private uint errorLine; // Error line set from SetupOpenInfFile
        private string _infFilePath;
        private IntPtr _infHandle = INFUtil.INVALID_HANDLE;

        // constructor
        public SetupINFReader(string infFilePath)
        {
            _infFilePath = infFilePath;
            // 0x1 | 0x2 = 0x3 accepts both old NT style and Windows 4 style INF files. On a syntax
            // error the out parameter receives the failing line number.
            _infHandle = INFUtil.SetupOpenInfFile(infFilePath, null, INFUtil.INF_OLDNT | INFUtil.INF_WIN4, out errorLine);
            if (_infHandle == INFUtil.INVALID_HANDLE) // error
            {
                // SetLastError = true on the import is what lets GetLastWin32Error return the open
                // failure here.
                throw new Exception(String.Format("Error opening file [{0}] Error Code :[{1}]", infFilePath, Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// A null key matches the first line of the section. Field 0 is the key itself, and fields
        /// from 1 on are the values.
        /// </summary>
        public string GetStringValue(string section, string key, int fieldNum)
        {
            INFUtil.INFCONTEXT context = new INFUtil.INFCONTEXT();
            int ret = INFUtil.SetupFindFirstLine(_infHandle, section, key, ref context);
            if (ret == 0)
            {
                throw new Exception(String.Format("Error finding key [{0}] in section [{1}] of file [{2}],\r\n  Error Code :[{3}]", key == null ? "<null>" : key, section, _infFilePath, Marshal.GetLastWin32Error()));
            }

            uint requiredSize;
            // Covers most values in one call. Longer values are handled by the retry below.
            StringBuilder returnBuffer = new StringBuilder(100);
            int retry = INFUtil.SetupGetStringField(ref context, fieldNum, returnBuffer, returnBuffer.Capacity, out requiredSize);

            // Check if our buffer is too small.
            if (requiredSize > returnBuffer.Capacity)
            {
                returnBuffer.Capacity = (int)requiredSize; // Reset the maximum size of our StringBuilder.
                retry = INFUtil.SetupGetStringField(ref context, fieldNum, returnBuffer, returnBuffer.Capacity, out requiredSize);
            }

            // Holds the result of the last call, whether that was the first call or the retry.
            if (retry == 0)
            {
                throw new Exception(String.Format("Error (retry) reading string value from field [{0}], key [{1}] in section [{2}] in file [{3}],\r\n  Error Code :[{4}]", fieldNum, key, section, _infFilePath, Marshal.GetLastWin32Error()));
            }
            return returnBuffer.ToString();
        }

        public void Dispose()
        {
            try
            {
                // Close errors are swallowed so Dispose never throws.
                if (_infHandle != INFUtil.INVALID_HANDLE)
                {
                    INFUtil.SetupCloseInfFile(_infHandle);
                }
            }
            catch { }
        }
    }

    class INFUtil
    {
        /// <summary>
        /// The value SetupOpenInfFile returns when opening fails.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

        // INF styles.
        public const int INF_OLDNT = 0x00000001;
        public const int INF_WIN4 = 0x00000002;

        /// <summary>
        /// Passed by ref to native code, so the field order and types must match the native
        /// INFCONTEXT layout. Only the API fills these fields.
        /// </summary>
        public struct INFCONTEXT
        {
            private IntPtr Inf;
            private IntPtr CurrentInf;
            private uint Section;
            private uint Line;
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupGetStringField", SetLastError = true)]
        internal static extern int SetupGetStringField
                                  ([MarshalAs(UnmanagedType.Struct)] ref INFCONTEXT context,
                                  int fieldIndex,
                                  StringBuilder ReturnBuffer, // If null is specified then RequiredSize specifies amount of buffer needed.
                                  int ReturnBufferSize,  // Size of ReturnBuffer. If passed in as 0 then must pass in null for ReterunBuffer.
                                  out uint RequiredSize); // If null is passed in for ReturnBuffer then this field will be the amount of characters required.

        /// <summary>
        /// Binds the wide-character entry point, so the LPTStr strings must marshal as Unicode.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupOpenInfFileW", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupOpenInfFile
                                   ([MarshalAs(UnmanagedType.LPTStr)] string FileName,
                                    [MarshalAs(UnmanagedType.LPTStr)] string InfClass,
                                    int InfStyle,
                                    out uint ErrorLine);

        [DllImport("setupapi.dll", EntryPoint = "SetupCloseInfFile", SetLastError = true)]
        internal static extern void SetupCloseInfFile(IntPtr InfHandle);

        [DllImport("setupapi.dll", EntryPoint = "SetupFindFirstLine", SetLastError = true)]
        internal static extern int SetupFindFirstLine(IntPtr InfHandle,
                                                     string Section,
                                                     string Key,
                                                     [MarshalAs(UnmanagedType.Struct)] ref INFCONTEXT context);
    }
}
