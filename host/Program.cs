// The start: does the host's part, what Android and the MAUI platform do, and no more. It gives
// MAUI its platform services, builds the app, creates and starts its window, creates MainActivity and
// runs its OnCreate as Android does, then reads sleep / resume / quit from standard input as the
// window's Stopped / Resumed (the end of the input quits too).
using AlsaLia;
using MauiHost;

HostPlatform.Init();
MauiApp mauiApp = MauiProgram.CreateMauiApp();
IWindow window = mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
window.Created();
new MainActivity().PerformCreate(null);

Console.WriteLine("AlsaLia " + Globals.AppVersion);
Console.WriteLine("Config: " + Globals.config.ToString());
Console.WriteLine("TCP server: " + Globals.tcpServer.Status);
Console.WriteLine("Commands: sleep, resume, quit");

string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    if (line == "sleep") window.Stopped();
    else if (line == "resume") window.Resumed();
}
