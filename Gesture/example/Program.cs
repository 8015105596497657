/*
 * Parses each command-line argument as an x,y point, loads both native libraries and binds their
 * exports to unmanaged function pointers. It then initializes Gesture and moves the pointer to the
 * first point with the left button down before Begin. It samples once per further point while the
 * button is held, then releases and samples twice more, then calls End and ESTerminate. Every
 * script call shares one argument buffer and one result buffer. The program exits with 1 on a
 * malformed point or when no points are given, and with 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Plays the host's part: loads Gesture and the user32 stand-in, then plays the gesture given as
// x,y points on the command line.
internal static unsafe class Example
{
	/// <summary>
	/// Type tag written at byte 8 of the argument, next to the double it describes.
	/// </summary>
	private const int DoubleType = 3;

	private static int Main( string[] args )
	{
		var points = new List< ( int X, int Y ) >();

		foreach ( string arg in args )
		{
			string[] parts = arg.Split( ',' );

			// The split must give exactly two parts that both parse as int, so "1,2,3" or "a,2"
			// ends the run with code 1 before any library is loaded.
			if ( parts.Length != 2 || !int.TryParse( parts[ 0 ], out int x ) || !int.TryParse( parts[ 1 ], out int y ) )
			{
				Console.Error.WriteLine( "Not a point (x,y): " + arg );

				return 1;
			} // if

			points.Add( ( x, y ) );
		} // foreach

		// At least one point is needed, because points[0] is where the button goes down.
		if ( points.Count == 0 )
		{
			Console.Error.WriteLine( "Usage: Example x,y [x,y ...]" );

			return 1;
		} // if

		// Both libraries are resolved relative to this assembly; a missing library or export
		// throws instead of returning a zero handle.
		IntPtr user32 = NativeLibrary.Load( "user32.dll", typeof( Example ).Assembly, null );
		IntPtr gesture = NativeLibrary.Load( "Gesture", typeof( Example ).Assembly, null );
		var movePointer = ( delegate* unmanaged< int, int, void > ) NativeLibrary.GetExport( user32, "MovePointer" );
		var pressLeft = ( delegate* unmanaged< void > ) NativeLibrary.GetExport( user32, "PressLeft" );
		var releaseLeft = ( delegate* unmanaged< void > ) NativeLibrary.GetExport( user32, "ReleaseLeft" );
		var initialize = ( delegate* unmanaged< IntPtr, int, IntPtr > ) NativeLibrary.GetExport( gesture, "ESInitialize" );
		var version = ( delegate* unmanaged< int > ) NativeLibrary.GetExport( gesture, "ESGetVersion" );
		var terminate = ( delegate* unmanaged< void > ) NativeLibrary.GetExport( gesture, "ESTerminate" );
		var begin = ( delegate* unmanaged< IntPtr, int, IntPtr, int > ) NativeLibrary.GetExport( gesture, "Begin" );
		var sample = ( delegate* unmanaged< IntPtr, int, IntPtr, int > ) NativeLibrary.GetExport( gesture, "Sample" );
		var end = ( delegate* unmanaged< IntPtr, int, IntPtr, int > ) NativeLibrary.GetExport( gesture, "End" );

		// One number argument (0) and the 16-byte result: a double at byte 0, the type at byte 8.
		byte* argument = stackalloc byte[ 16 ];
		byte* result = stackalloc byte[ 16 ];
		*( double* ) argument = 0;
		*( int* ) ( argument + 8 ) = DoubleType;

		// Captures the two stack buffers, passes an argument count of 1, ignores the int status
		// and returns only the double at result byte 0.
		double Call( delegate* unmanaged< IntPtr, int, IntPtr, int > function )
		{
			function( ( IntPtr ) argument, 1, ( IntPtr ) result );

			return *( double* ) result;
		} // Call

		Console.WriteLine( "ESInitialize: " + initialize( IntPtr.Zero, 0 ) );
		Console.WriteLine( "ESGetVersion: " + version() );

		// Positions the pointer and presses the button before Begin, so the gesture starts held at
		// the first point.
		movePointer( points[ 0 ].X, points[ 0 ].Y );
		pressLeft();
		Console.WriteLine( "Begin: DPI " + Call( begin ) );

		for ( int i = 1; i < points.Count; i++ )
		{
			movePointer( points[ i ].X, points[ i ].Y );
			double n = Call( sample );
			Console.WriteLine( "Sample: " + n + " held at " + Unpack( n ) );
		} // for

		releaseLeft();
		// After the release, Sample returns -packed-1, so -released-1 recovers the packed value;
		// for 130,215 it returns -549981782147 and Unpack gets 549981782146.
		double released = Call( sample );
		Console.WriteLine( "Sample: " + released + " released at " + Unpack( -released - 1 ) );
		// No release is waiting now, and the button is up; the tests expect -1500000000000 here.
		Console.WriteLine( "Sample: " + Call( sample ) + " (button up)" );

		Call( end );
		terminate();
		Console.WriteLine( "End, ESTerminate" );

		return 0;
	} // Main

	// (y + 2^19) * 2^20 + (x + 2^19) back to x,y.
	private static string Unpack( double n )
	{
		// For 549981782146, the remainder 524418 gives x 130 and the quotient 524503 gives y 215.
		long packed = ( long ) n;

		return ( packed % 1048576 - 524288 ) + "," + ( packed / 1048576 - 524288 );
	} // Unpack
} // Example
