/*
 * Reads values from one Windows setup-information (.inf) file through SetupAPI. The constructor
 * opens the file and keeps the handle. GetStringValue then finds a key's line in a section and
 * copies one field of that line. Dispose closes the handle, so one reader serves any number of
 * reads between construction and disposal. Each failure throws an exception whose message names
 * the file and the Win32 last-error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    /// <summary>
    /// This class is responsible for 
    /// 1. Opening the .inf file 
    /// 2. Reading the value of the Key and Section along with the FieldNum
    /// 3. Closing the handle.     
    /// </summary>
    class SetupINFReader : IDisposable
    {
        /// <summary>
        /// The line of the error that <c>SetupOpenInfFile</c> met while loading the file, if any.
        /// </summary>
        uint errorLine;
        /// <summary>
        /// Holds the file path of the .INF file.
        /// </summary>
        string _infFilePath = null;
        /// <summary>
        /// Details regarding the MSDN take a look at <a href="http://msdn.microsoft.com/en-us/library/ff546929.aspx">INFGetLineHandle</a>
        /// </summary>
        IntPtr _infHandle = INFUtil.INVALID_HANDLE;
        /// <summary>
        /// This constructor opens the .inf file using the Windows API.
        /// If it is unable to open, then the function throws an exception. 
        /// </summary>
        public SetupINFReader(string infFilePath)
        {
            // The path is kept only so that later error messages can name the file.
            this._infFilePath = infFilePath;
            // The two style flags are combined so the file opens in either old NT or Windows 4
            // style. The out argument is SetupOpenInfFile's ErrorLine parameter.
            _infHandle = INFUtil.SetupOpenInfFile(infFilePath, null, INFUtil.INF_OLDNT | INFUtil.INF_WIN4, out errorLine);
            // SetupOpenInfFile signals failure with the -1 handle, not with zero. Because the
            // import sets SetLastError, GetLastWin32Error returns the code from that call.
            if (_infHandle == INFUtil.INVALID_HANDLE)
            {
                throw new Exception($"Error opening file [{infFilePath}] Error Code :[{Marshal.GetLastWin32Error()}]");
            }
        }

        /// <summary>
        /// Retrieves the string/numeric value from the file. 
        /// </summary>
        /// <param name="section">Section under which the "Key" is present in .INF file  </param>
        /// <param name="key">Key whose "value" needs fetched from the .INF file.</param>
        /// <param name="fieldNum">The field number under a "key" of a section. Which value from the key needs to be obtained</param>
        public string GetStringValue(string section, string key, int fieldNum)
        {
            // A fresh context is filled by SetupFindFirstLine with the position of the matching
            // line, and SetupGetStringField then reads from that position.
            INFUtil.INFCONTEXT context = new INFUtil.INFCONTEXT();
            // A zero result means no line with this key exists in the section. A null key is shown
            // as <null> in the message.
            if (INFUtil.SetupFindFirstLine(_infHandle, section, key, ref context) == 0)
            {
                throw new Exception($"Error finding key [{key ?? "<null>"}] in section [{section}] of file [{_infFilePath}],\r\n  Error Code :[{Marshal.GetLastWin32Error()}]");
            }
            uint size = 0;
            // The buffer starts at 100 characters. When the field is longer, size reports the
            // length needed, the capacity grows to it, and the read is repeated once. For example,
            // a 150-character field reports 151, and the second call then fits.
            StringBuilder sb = new StringBuilder(100);
            var ret = INFUtil.SetupGetStringField(ref context, fieldNum, sb, sb.Capacity, out size);
            if (size > sb.Capacity)
            {
                sb.Capacity = (int)size;
                ret = INFUtil.SetupGetStringField(ref context, fieldNum, sb, sb.Capacity, out size);
            }

            // ret holds the result of the last call made, so this check covers both a failed first
            // read and a failed retry.
            if (ret == 0)
            {
                throw new Exception($"Error (retry) reading string value from field [{fieldNum}], key [{key}] in section [{section}] in file [{_infFilePath}],\r\n  Error Code :[{Marshal.GetLastWin32Error()}]");
            }
            else
            {
                return sb.ToString();
            }
        }
        /// <summary>
        /// Disposes the object. If the handle is already created then we close the file handle. 
        /// </summary>
        public void Dispose()
        {
            // Any exception from closing is swallowed, so Dispose never throws.
            try
            {
                if (_infHandle != INFUtil.INVALID_HANDLE)
                {
                    INFUtil.SetupCloseInfFile(_infHandle);
                }
            }
            catch
            { }
        }
    }
}
