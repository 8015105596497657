/*
 * Calls the Gesture exports in-process and checks the doubles that Begin and Sample return against
 * window focus, pointer and button state set through user32 exports. Call passes one zero
 * argument, asserts that the export returns 0, and reads the value and the type from the result.
 * Packed mirrors the coordinate encoding so expected samples can be computed. Both library handles
 * are loaded once and shared by all tests, which is why tests bring window 1 back or call End when
 * they finish. The last test runs Example.dll as a child process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

// The published Gesture library through its exports, with the user32 stand-in playing window and mouse.
public unsafe class GestureTests
{
	private const int DoubleType = 3;
	private static readonly IntPtr user32 = NativeLibrary.Load( "user32.dll", typeof( GestureTests ).Assembly, null );
	private static readonly IntPtr gesture = NativeLibrary.Load( "Gesture", typeof( GestureTests ).Assembly, null );

	/// <summary>
	/// GetExport throws if the library has no export of that name.
	/// </summary>
	private static IntPtr Export( IntPtr library, string name ) => NativeLibrary.GetExport( library, name );

	private static void MovePointer( int x, int y ) => ( ( delegate* unmanaged< int, int, void > ) Export( user32, "MovePointer" ) )( x, y );
	private static void PressLeft() => ( ( delegate* unmanaged< void > ) Export( user32, "PressLeft" ) )();
	private static void ReleaseLeft() => ( ( delegate* unmanaged< void > ) Export( user32, "ReleaseLeft" ) )();
	private static void BringToFront( int window ) => ( ( delegate* unmanaged< int, void > ) Export( user32, "BringToFront" ) )( window );
	private static IntPtr GetCapture() => ( ( delegate* unmanaged< IntPtr > ) Export( user32, "GetCapture" ) )();

	// Calls a script function with one number argument and returns the 16-byte result: the double and the type at byte 8.
	private static ( double Value, int Type ) Call( string function )
	{
		byte* argument = stackalloc byte[ 16 ];
		byte* result = stackalloc byte[ 16 ];
		*( double* ) argument = 0;
		*( int* ) ( argument + 8 ) = DoubleType;
		Assert.Equal( 0, ( ( delegate* unmanaged< IntPtr, int, IntPtr, int > ) Export( gesture, function ) )( ( IntPtr ) argument, 1, ( IntPtr ) result ) );

		return ( *( double* ) result, *( int* ) ( result + 8 ) );
	} // Call

	/// <summary>
	/// The 1048576.0 factor makes this double arithmetic, so it cannot overflow int; Packed(-5,7)
	/// is 524295*1048576+524283 = 549763678203.
	/// </summary>
	private static double Packed( int x, int y ) => ( y + 524288 ) * 1048576.0 + ( x + 524288 );

	[ Fact ]
	public void WholeGestureReportsHeldPointsAndTheRelease()
	{
		BringToFront( 1 );
		MovePointer( 100, 200 );
		PressLeft();
		// With window 1 in front, Begin returns 96 tagged as DoubleType.
		Assert.Equal( ( 96.0, DoubleType ), Call( "Begin" ) );

		MovePointer( -5, 7 );
		Assert.Equal( Packed( -5, 7 ), Call( "Sample" ).Value );

		MovePointer( 130, 215 );
		ReleaseLeft();
		// Moving the pointer after the release does not change the sample, which reports where the
		// button went up, 130,215.
		MovePointer( 400, 400 );
		Assert.Equal( -Packed( 130, 215 ) - 1, Call( "Sample" ).Value );

		Call( "End" );
		// End must leave no window holding the capture.
		Assert.Equal( IntPtr.Zero, GetCapture() );
	} // WholeGestureReportsHeldPointsAndTheRelease

	[ Fact ]
	public void BeginIsRefusedWhenAnotherWindowIsInFront()
	{
		BringToFront( 2 );
		// With window 2 in front, Begin returns 0; window 1 is then brought back for the other
		// tests.
		Assert.Equal( 0.0, Call( "Begin" ).Value );
		BringToFront( 1 );
	} // BeginIsRefusedWhenAnotherWindowIsInFront

	[ Fact ]
	public void SampleWithTheButtonUpAndNoReleaseWaiting()
	{
		BringToFront( 1 );
		Call( "Begin" );
		// The button was never pressed here, so no release is waiting, and Sample returns -1.5e12.
		Assert.Equal( -1.5e12, Call( "Sample" ).Value );
		Call( "End" );
	} // SampleWithTheButtonUpAndNoReleaseWaiting

	[ Fact ]
	public void SampleWithoutTheCaptureOrAfterEnd()
	{
		BringToFront( 1 );
		PressLeft();
		Call( "Begin" );
		// Switching away and back loses the capture; Sample then returns -2e12, and it returns the
		// same again after End.
		BringToFront( 2 );
		BringToFront( 1 );
		Assert.Equal( -2e12, Call( "Sample" ).Value );

		ReleaseLeft();
		Call( "Sample" );
		Call( "End" );
		Assert.Equal( -2e12, Call( "Sample" ).Value );
	} // SampleWithoutTheCaptureOrAfterEnd

	private static ( int Code, string Output ) Example( string points )
	{
		// Runs from the test output folder, where Example.dll must sit next to the libraries, and
		// captures both output streams into one string.
		var start = new ProcessStartInfo( "dotnet", "Example.dll " + points ) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
		using Process example = Process.Start( start );
		string output = example.StandardOutput.ReadToEnd() + example.StandardError.ReadToEnd();
		example.WaitForExit();

		return ( example.ExitCode, output );
	} // Example

	[ Fact ]
	public void ExamplePlaysTheGestureGivenOnItsCommandLine()
	{
		var ( code, output ) = Example( "100,200 110,205 130,215" );
		Assert.Equal( 0, code );
		Assert.Contains( "Begin: DPI 96", output );
		Assert.Contains( "Sample: " + Packed( 110, 205 ) + " held at 110,205", output );
		Assert.Contains( "Sample: " + ( -Packed( 130, 215 ) - 1 ) + " released at 130,215", output );
		// The double -1.5e12 prints as -1500000000000 with default formatting.
		Assert.Contains( "Sample: -1500000000000 (button up)", output );

		// A point that does not parse must end the program with exit code 1.
		Assert.Equal( 1, Example( "100,200 oops" ).Code );
	} // ExamplePlaysTheGestureGivenOnItsCommandLine
} // GestureTests
