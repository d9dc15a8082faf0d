/*
 * Extracts an archive by calling the native Extract export of nsis7z64.dll the way an NSIS plugin
 * is called. The archive path is pushed as the only entry of a plugin-style string stack in
 * GlobalAlloc memory, and a pointer to that entry is passed by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixnevia
{
	public class Nsis7zHandler
	{
		private const Int32 kMaxPath = 260;
		private enum GlobalMemoryFlags : uint
		{
			GMEM_FIXED          = 0x0000,
			GMEM_MOVEABLE       = 0x0002,
			GMEM_ZEROINIT       = 0x0040,
			GMEM_MODIFY         = 0x0080,
			GMEM_VALID_FLAGS    = 0x7F72,
			GMEM_INVALID_HANDLE = 0x8000,
			GHND                = (GMEM_MOVEABLE | GMEM_ZEROINIT),
			GPTR                = (GMEM_FIXED | GMEM_ZEROINIT),
			GMEM_DDESHARE       = 0x2000,
			GMEM_DISCARDABLE    = 0x0100,
			GMEM_LOWER          = 0x1000,
			GMEM_NOCOMPACT      = 0x0010,
			GMEM_NODISCARD      = 0x0020,
			GMEM_NOT_BANKED     = 0x1000,
			GMEM_NOTIFY         = 0x4000,
			GMEM_SHARE          = 0x2000
		}

		[DllImport("kernel32.dll", EntryPoint="GlobalAlloc")]
		private static extern IntPtr GlobalAlloc(UInt32 uFlags, UIntPtr dwBytes);

		[DllImport("nsis7z64.dll", EntryPoint="Extract", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		private static extern bool Extract7z(IntPtr hWnd,	/* Parent window */
												  int stringSize,
												  [MarshalAs(UnmanagedType.LPWStr)]String outputDirectory, 
			                                      /* Directory to extract files to */
			                                    ref IntPtr theStack,
			                                    IntPtr extra);
		
		/// <summary>
		/// Marshalled inline as a next pointer followed by kMaxPath UTF-16 characters, mirroring
		/// one entry of the native string stack.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		public class stack
		{
			public IntPtr next;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=kMaxPath)]
			public char[] text;
		}

		public static bool Extract(string i_FileName, string i_ToDirectory)
		{
			stack theStack = new stack();
			theStack.next = IntPtr.Zero;
			theStack.text = new char[kMaxPath];
			// Copies at most kMaxPath - 1 characters, so the final element keeps its default '\0'
			// terminator. Longer names are cut short.
			for (int counter = 0; counter < i_FileName.Length && counter<theStack.text.Length-1; counter++)
			{
				theStack.text[counter] = i_FileName[counter];
			}
			
			// GPTR combines the fixed and zero-initialized flags. The block is sized by the
			// marshalled layout, not by the managed object.
			IntPtr stackPtr = GlobalAlloc((uint)GlobalMemoryFlags.GPTR, (UIntPtr)Marshal.SizeOf(typeof(stack)));
			// fDeleteOld is false because the block is freshly allocated and holds no earlier
			// structure.
			Marshal.StructureToPtr(theStack, stackPtr, false);
			// Passes no parent window, a string size of 0 and no extra data. The native bool
			// result is returned unchanged to Downloader.
			return Extract7z(IntPtr.Zero, 0, i_ToDirectory, ref stackPtr, IntPtr.Zero);
		}
	}
}
