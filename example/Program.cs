// The README's example: a console program that plays the host app against the reporting server
// at the address on its command line. The Windows Runtime stand-ins let it raise what a real
// app's window and runtime would: an unhandled exception and a move to the background.
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.UI.Xaml;
using Xamarin.InsightsCore;

if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: Example HOST (such as http://127.0.0.1:5000)");
    return 2;
}

Insights.Initialize("example-key", args[0]);
Insights.Identify("user-42", new Dictionary<string, string> { { "Email", "user42@example.test" } });
Insights.Track("opened", new Dictionary<string, string> { { "screen", "main" } });
using (Insights.TrackTime("loading"))
{
    Thread.Sleep(100);
}
try
{
    throw new InvalidOperationException("reported by the example");
}
catch (Exception exception)
{
    Insights.Report(exception, Insights.Severity.Error);
}

// The host's part: an exception nothing caught, then the app goes to the background. Both save
// the journal to local storage.
Application.Current.RaiseUnhandledException(new NullReferenceException("unhandled in the example"));
Window.Current.CoreWindow.RaiseVisibilityChanged(false);
Thread.Sleep(500);

// The app's next start sends what the last one saved.
Insights.Initialize("example-key", args[0]);
Thread.Sleep(3000);
Console.WriteLine("Done; the server's output shows what it received.");
return 0;
