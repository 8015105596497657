/*
 * Exports native entry points that follow a mouse drag on the caller's window. Begin captures the
 * mouse for the active foreground window and records it in owner. Sample is then polled, giving
 * one encoded position or status number per call, and End releases the capture and clears owner.
 * Each export writes its number into the caller's result block through Number. The ES-prefixed
 * exports return fixed values and do nothing else.
 */
using System;
using System.Runtime.InteropServices;

[ StructLayout( LayoutKind.Sequential ) ]
internal struct Point
{
	public int X, Y;
} // Point

[ StructLayout( LayoutKind.Explicit, Size = 48 ) ]
internal struct Message
{
	/// <summary>
	/// Offsets match the pt field of the 64-bit Win32 MSG layout, so PeekMessageW fills X and Y
	/// with the message's screen position; no other MSG field is read.
	/// </summary>
	[ FieldOffset( 36 ) ]
	public int X; // Offset: 36, Length: 4
	[ FieldOffset( 40 ) ]
	public int Y; // Offset: 40, Length: 4
} // Message

internal static class Gesture
{
	[ DllImport( "user32.dll" ) ]
	private static extern IntPtr GetActiveWindow();

	[ DllImport( "user32.dll" ) ]
	private static extern IntPtr GetForegroundWindow();

	[ DllImport( "user32.dll" ) ]
	private static extern IntPtr GetCapture();

	[ DllImport( "user32.dll" ) ]
	private static extern IntPtr SetCapture( IntPtr hWnd );

	[ DllImport( "user32.dll" ) ]
	private static extern int ReleaseCapture();

	[ DllImport( "user32.dll" ) ]
	private static extern uint GetDpiForWindow( IntPtr hWnd );

	[ DllImport( "user32.dll" ) ]
	private static extern short GetAsyncKeyState( int vKey );

	[ DllImport( "user32.dll" ) ]
	private static extern int GetCursorPos( ref Point lpPoint );

	[ DllImport( "user32.dll" ) ]
	private static extern int PeekMessageW( ref Message lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg );

	/// <summary>
	/// Window holding capture after a successful Begin; zero means no drag is active, and Sample
	/// then returns -2e12.
	/// </summary>
	private static IntPtr owner;

	[ UnmanagedCallersOnly( EntryPoint = "ESInitialize" ) ]
	public static IntPtr Initialize( IntPtr argv, int argc )
	{
		return IntPtr.Zero;
	} // Initialize

	[ UnmanagedCallersOnly( EntryPoint = "ESGetVersion" ) ]
	public static int Version()
	{
		return 1;
	} // Version

	[ UnmanagedCallersOnly( EntryPoint = "ESFreeMem" ) ]
	public static void Free( IntPtr pointer )
	{
	} // Free

	[ UnmanagedCallersOnly( EntryPoint = "ESTerminate" ) ]
	public static void Terminate()
	{
	} // Terminate

	/// <summary>
	/// Stores n as a double in the first 8 bytes of result and copies the int at byte offset 8 of
	/// arg to the same offset in result; always returns 0.
	/// </summary>
	private static unsafe int Number( IntPtr arg, IntPtr result, double n )
	{
		( ( int* ) result )[ 2 ] = ( ( int* ) arg )[ 2 ];
		( ( double* ) result )[ 0 ] = n;

		return 0;
	} // Number

	[ UnmanagedCallersOnly( EntryPoint = "Begin" ) ]
	public static unsafe int Begin( IntPtr argv, int argc, IntPtr result )
	{
		IntPtr window = GetActiveWindow();

		if ( window != IntPtr.Zero )
		{
			if ( window == GetForegroundWindow() )
			{
				SetCapture( window );

				// SetCapture's return is ignored; capture is confirmed by reading it back, and
				// only then is owner set and the window's DPI returned, otherwise 0.
				if ( GetCapture() == window )
				{
					owner = window;

					return Number( argv, result, GetDpiForWindow( window ) );
				} // if
			} // if
		} // if

		return Number( argv, result, 0.0 );
	} // Begin

	[ UnmanagedCallersOnly( EntryPoint = "Sample" ) ]
	public static unsafe int Sample( IntPtr argv, int argc, IntPtr result )
	{
		Point p = new Point();
		Message message = new Message();
		bool up = false;

		if ( owner != IntPtr.Zero )
		{
			if ( GetForegroundWindow() == owner )
			{
				// A queued 514 message ends the drag: its recorded position is used and up marks
				// the result as final. Otherwise capture, key 1 and the live cursor are checked in
				// turn.
				if ( PeekMessageW( ref message, IntPtr.Zero, 514, 514, 1 ) != 0 )
				{
					p.X = message.X;
					p.Y = message.Y;
					up = true;
				} // if
				else if ( GetCapture() != owner )
				{
					return Number( argv, result, -2000000000000.0 );
				} // else if
				else if ( GetAsyncKeyState( 1 ) >= 0 )
				{
					return Number( argv, result, -1500000000000.0 );
				} // else if
				else if ( GetCursorPos( ref p ) == 0 )
				{
					return Number( argv, result, -2000000000000.0 );
				} // else if
				else if ( GetAsyncKeyState( 1 ) >= 0 )
				{
					return Number( argv, result, -1500000000000.0 );
				} // else if

				// Each coordinate is shifted by 2^19 into 20 bits, packing both into one exact
				// double below 2^40. Example: X=100, Y=200 gives 524488*1048576+524388 =
				// 549966053476, or -549966053477 when up. Both sentinels lie below every packed
				// value.
				double n = ( p.Y + 524288 ) * 1048576.0 + ( p.X + 524288 );

				if ( up )
				{
					n = -n - 1.0;
				} //if

				return Number( argv, result, n );
			} // if
		} // if

		return Number( argv, result, -2000000000000.0 );
	} // Sample

	[ UnmanagedCallersOnly( EntryPoint = "End" ) ]
	public static unsafe int End( IntPtr argv, int argc, IntPtr result )
	{
		if ( owner != IntPtr.Zero )
		{
			// Capture is released only if owner still holds it; owner is cleared regardless, so
			// later Sample calls return -2e12.
			if ( GetCapture() == owner )
			{
				ReleaseCapture();
			} // if
		} // if

		owner = IntPtr.Zero;

		return 0;
	} // End
} // Gesture
