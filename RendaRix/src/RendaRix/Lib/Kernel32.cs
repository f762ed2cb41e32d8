using System;
using System.Runtime.InteropServices;
namespace RendaRix.Lib
{
	// ReSharper disable once InconsistentNaming
	/// <summary>
	/// Wrapper class for Kernel32.dll
	/// </summary>
	internal static class Kernel32
	{
	    #region Imported Functions

	    /// <summary>
		/// <para>Kernel32.dll external method to create a file.</para>
		/// <para>The CreateFile function creates or opens a file, 
		///       file stream, directory, physical disk, volume, console 
		///       buffer, tape drive, communications resource, mailslot, 
		///       or named pipe. The function returns a handle that can 
		///       be used to access the object.</para>
		/// </summary>
		/// <param name="lpFileName">The name of the file or device to be
		///       created or opened.</param>
		/// <param name="dwDesiredAccess">The requested access to the file 
		///       or device, which can be summarized as read, write,
		///       both or neither zero).</param>
		/// <param name="dwShareMode">The requested sharing mode of the file 
		///       or device, which can be read, write, both, delete, all 
		///       of these, or none (see below).</param>
		/// <param name="lpSecurityAttributes">A pointer to a 
		///       SECURITY_ATTRIBUTES structure that contains two 
		///       separate but related data members: an optional 
		///       security descriptor, and a Boolean value that 
		///       determines whether the returned handle can be 
		///       inherited by child processes.</param>
		/// <param name="dwCreationDisposition">An action to take on a file or
		///       device that exists or does not exist.</param>
		/// <param name="dwFlagsAndAttributes">The file or device attributes 
		///       and flags, FILE_ATTRIBUTE_NORMAL being the most common 
		///       default value for files.</param>
		/// <param name="hTemplateFile">A valid handle to a template file 
		///       with the GENERIC_READ access right. The template file 
		///       supplies file attributes and extended attributes for 
		///       the file that is being created.</param>
		/// <returns>If the function succeeds, the return value is an open 
		///       handle to the specified file, device, named pipe, or mail 
		///       slot. If the function fails, the return value is 
		///       INVALID_HANDLE_VALUE. To get extended error information, 
		///       call GetLastError.</returns>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern IntPtr CreateFile(String lpFileName,
			uint dwDesiredAccess,
			uint dwShareMode,
			IntPtr lpSecurityAttributes,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			IntPtr hTemplateFile);

		/// <summary>
		/// Kernel32.dll external method to close a handle.
		/// </summary>
		/// <param name="hHandle">A valid handle to an open object.</param>
		/// <returns>If the function succeeds, the return value is nonzero. 
		/// If the function fails, the return value is zero. To get
		/// extended error information, call GetLastError.</returns>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern bool CloseHandle(IntPtr hHandle );

		/// <summary>
		/// Kernel32.dll external method to load a library; IntPtr.Zero when it fails.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern IntPtr LoadLibrary(string lpFileName);

		/// <summary>
		/// Kernel32.dll external method to get the address of a library's export; IntPtr.Zero
		/// when the library has no such export.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        #endregion

        /// <summary>
        /// Shared by the FormatMessage import below; the CreateFile and CloseHandle imports spell
        /// the name out themselves.
        /// </summary>
        private const string Kernel32Dll = "kernel32.dll";

	    private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
	    private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
	    private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
	    private const uint FORMAT_MESSAGE_ARGUMENT_ARRAY = 0x00002000;
	    private const uint FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
	    private const uint FORMAT_MESSAGE_FROM_STRING = 0x00000400;

        [DllImport(Kernel32Dll)]
        private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, [Out] System.Text.StringBuilder lpBuffer, uint nSize, IntPtr arguments);

        /// <summary>
        /// Turns a Win32 error code into the system message text, or a fallback string when the
        /// system has none for it.
        /// </summary>
        public static string GetWindowsError(int dwCode)
        {
            // 1024 characters bounds the message; the capacity is passed as nSize so FormatMessage
            // cannot write past it.
            var sb = new System.Text.StringBuilder(1024);

            // IGNORE_INSERTS is needed because no argument array is passed; messages containing %1
            // style inserts would otherwise fail. Language 0 lets the system pick the language.
            var res = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, (uint)dwCode, 0, sb, (uint)sb.Capacity, IntPtr.Zero);
            // FormatMessage returns the number of characters written, so 0 means no message was
            // found.
            if (res > 0)
            {
                return sb.ToString();
            }

            return $"Code {dwCode} unknown";
        }
	}


}
