/*
 * Entry point that hands control to UIKit, with AppDelegate as the application delegate.
 */
namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

using UIKit;

public class Program
{
	static void Main(string[] args)
	{
		UIApplication.Main(args, null, typeof(AppDelegate));
	}
}
