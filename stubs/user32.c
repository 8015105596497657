/* Stand-in for Windows' user32 (the window manager and the mouse), for running Gesture on Linux. */
/* One window (1) is active; it or another window (2) is in front. Build: gcc -shared -fPIC */
/* -Wl,-soname,user32.dll.so -o user32.dll.so user32.c */
#include <stdint.h>
#include <string.h>

#define WINDOW ( ( void* ) 1 )
#define WM_LBUTTONUP 514

typedef struct { int x, y; } point;

static void* foreground = WINDOW;
static void* capture;
static point cursor;
static int pressed;
static point queue[ 64 ];
static int queued;

void* GetActiveWindow( void )
{
	return WINDOW;
} // GetActiveWindow

void* GetForegroundWindow( void )
{
	return foreground;
} // GetForegroundWindow

void* GetCapture( void )
{
	return capture;
} // GetCapture

void* SetCapture( void* window )
{
	void* previous = capture;

	capture = window;

	return previous;
} // SetCapture

int ReleaseCapture( void )
{
	capture = 0;

	return 1;
} // ReleaseCapture

unsigned int GetDpiForWindow( void* window )
{
	return window == WINDOW ? 96 : 0;
} // GetDpiForWindow

short GetAsyncKeyState( int key )
{
	return key == 1 && pressed ? ( short ) 0x8000 : 0;
} // GetAsyncKeyState

int GetCursorPos( point* p )
{
	*p = cursor;

	return 1;
} // GetCursorPos

/* Only WM_LBUTTONUP is ever queued. The MSG is 48 bytes: the window at 0, the message at 8, the */
/* point at 36 and 40. */
int PeekMessageW( unsigned char* message, void* window, unsigned int first, unsigned int last, unsigned int remove )
{
	if ( queued == 0 || ( ( first || last ) && ( first > WM_LBUTTONUP || last < WM_LBUTTONUP ) ) )
	{
		return 0;
	} // if

	memset( message, 0, 48 );
	*( void** ) message = WINDOW;
	*( unsigned int* ) ( message + 8 ) = WM_LBUTTONUP;
	memcpy( message + 36, &queue[ 0 ], sizeof( point ) );

	if ( remove & 1 )
	{
		memmove( queue, queue + 1, --queued * sizeof( point ) );
	} // if

	return 1;
} // PeekMessageW

/* The user's hand: move the pointer, press and release the left button, change the front window. */
void MovePointer( int x, int y )
{
	cursor.x = x;
	cursor.y = y;
} // MovePointer

void PressLeft( void )
{
	pressed = 1;
} // PressLeft

/* A release queues a WM_LBUTTONUP at the pointer. */
void ReleaseLeft( void )
{
	if ( pressed && queued < 64 )
	{
		queue[ queued++ ] = cursor;
	} // if

	pressed = 0;
} // ReleaseLeft

/* Bringing window 2 to the front takes the capture away from window 1. */
void BringToFront( int window )
{
	foreground = ( void* ) ( intptr_t ) window;

	if ( foreground != WINDOW )
	{
		capture = 0;
	} // if
} // BringToFront
