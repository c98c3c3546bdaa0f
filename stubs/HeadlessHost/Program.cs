// Stand-in for the Windows host that runs the app with no screen: it starts the app as the platform
// would, then reads one gesture a line from standard input and prints what the page shows.
using SoldaLix.Tools.VideoDownloader.Maui;

using var host = new HeadlessHost(Console.Out);
host.Start();
while (Console.ReadLine() is { } gesture && host.Run(gesture))
{
}
