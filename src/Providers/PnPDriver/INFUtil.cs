/*
 * Declares the constants and P/Invoke signatures for the four SetupAPI calls that SetupINFReader
 * makes. SetupOpenInfFile returns the handle that the other three calls take. SetupFindFirstLine
 * fills an INFCONTEXT, which SetupGetStringField then reads, so the find must come before the read.
 * Every import sets SetLastError, so a caller can read the Win32 code with
 * Marshal.GetLastWin32Error after a failed call. SetupOpenInfFile is bound to the wide-character
 * export with CharSet.Auto. The other string-taking imports declare no CharSet, so their section,
 * key and buffer text marshal with the default ANSI setting.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.PnPDriver
{
    /// <summary>
    /// This class contains the definitions of how to call the SetupAPI methods.
    /// </summary>
    class INFUtil
    {
        /// <summary>
        /// Value returned by the Windows API for an invalid handle.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);
        /// <summary>
        /// Old NT style INF file.
        /// </summary>
        public const int INF_OLDNT = 1;
        /// <summary>
        /// Windows 4 style INF file.
        /// </summary>
        public const int INF_WIN4 = 2;
        /// <summary>
        /// This is the managed mirror of the native INFCONTEXT. It is passed by reference so that
        /// SetupFindFirstLine can fill it and SetupGetStringField can read the same position. The
        /// fields are never read in managed code. Their order and types must match the native
        /// layout exactly, because changing them would corrupt the data the native calls exchange.
        /// </summary>
        public struct INFCONTEXT
        {
            /// <summary>
            /// Inf is the handle of the opened file, and CurrentInf is the handle of the file that
            /// actually holds the found line.
            /// </summary>
            private IntPtr Inf;
            private IntPtr CurrentInf;
            /// <summary>
            /// Section and Line are indexes inside the file, and they locate the line that
            /// SetupGetStringField reads.
            /// </summary>
            private uint Section;
            private uint Line;
        }
        /// <summary>
        /// Wrap the WindowsAPI function.
        /// Read more regarding the <a href="http://msdn.microsoft.com/en-us/library/ff545496.aspx">SetupGetStringField</a>
        /// This method gets the string or numeric value from the .INF file.
        /// </summary>
        /// <param name="context">A reference to the context object. Refer to <a href="http://msdn.microsoft.com/en-us/library/ff546871.aspx">INFCONTEXT</a></param>
        /// <param name="fieldIndex">The field index, whose value needs to be fetched.</param>
        /// <param name="ReturnBuffer">The buffer that receives the requested information. The size of this buffer should not exceed. </param>
        /// <param name="ReturnBufferSize">The len of the ReturnBuffer</param>
        /// <param name="RequiredSize">May be populated by this method, if it was small</param>
        [DllImport("setupapi.dll", EntryPoint = "SetupGetStringField", SetLastError = true)]
        internal static extern int SetupGetStringField([MarshalAs(UnmanagedType.Struct)]ref INFCONTEXT context,
                                                  int fieldIndex, 
                                                  StringBuilder ReturnBuffer,
                                                  int ReturnBufferSize, 
                                                  out UInt32 RequiredSize);

        /// <summary>
        /// Wrap the WindowsAPI function.
        /// Read more regarding the <a href="http://msdn.microsoft.com/en-us/library/ff549330.aspx">SetupOpenInfFileA</a>
        /// This method opens an existing INF file.
        /// </summary>
        /// <param name="FileName">A pointer to a null-terminated string that supplies the file name of an existing INF file </param>
        /// <param name="InfClass">Not supported; this parameter must be NULL.</param>
        /// <param name="InfStyle">For INF files, specify the SP_INF_STYLE_WIN4 flag. To specify all other INF files, specify the SP_INF_STYLE_OLDNT flag. </param>
        /// <param name="ErrorLine">If this parameter is non-null, it specifies the address of a variable that receives the line number of the error encountered. </param>
        [DllImport("setupapi.dll", EntryPoint = "SetupOpenInfFileW", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupOpenInfFile(
            [MarshalAs(UnmanagedType.LPTStr)] string FileName,
            [MarshalAs(UnmanagedType.LPTStr)] string InfClass, 
            int InfStyle, 
            out UInt32 ErrorLine);

        /// <summary>
        /// Wrapper the WindowsAPI functions.
        /// Read more regarding <a href="http://msdn.microsoft.com/en-us/library/ff549326.aspx">SetupCloseInfFile </a>
        /// This closes the opened file.
        /// </summary>
        /// <param name="InfHandle">The handle to the opened .INF file</param>
        [DllImport("setupapi.dll", EntryPoint = "SetupCloseInfFile", SetLastError = true)]
        internal static extern void SetupCloseInfFile(IntPtr InfHandle);

        /// <summary>
        /// Wrapper on the WindowsAPI functions.
        /// Read more about this function @ <a href="http://msdn.microsoft.com/en-us/library/ff547448.aspx">SetupFindFirstLine</a>
        /// This function finds the first line with the specified Key under a section of the INF file.
        /// </summary>
        /// <param name="InfHandle">Reference the returned value of <see cref="SetupOpenInfFile"/> and <see cref="SetupOpenInfFile"/></param>
        /// <param name="Section">The section name in the INF file.</param>
        /// <param name="Key"> Value that itself has a name and a value. </param>
        /// <param name="context">[out] Required reference to a <a href="http://msdn.microsoft.com/en-us/library/ff546871.aspx">INFCONTEXT</a></param>
        [DllImport("setupapi.dll", EntryPoint = "SetupFindFirstLine", SetLastError = true)]
        internal static extern int SetupFindFirstLine(IntPtr InfHandle, 
                                                      string Section, 
                                                      string Key, 
                                                [MarshalAs(UnmanagedType.Struct)]
                                                ref INFCONTEXT context);
    }
}
