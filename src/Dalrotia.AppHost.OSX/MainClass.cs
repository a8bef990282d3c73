/*
 * Entry point that initializes AppKit and hands control to the application run loop.
 */
using AppKit;

namespace Dalrotia.AppHost.OSX
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			NSApplication.Init();
			NSApplication.Main(args);
		}
	}
}
