// A caller's use of DalsaLin.Windows on the arguments it is given:
//
//   dotnet run --project examples/WindowsExample -- FOLDER SECTION PLACEMENT_FILE [WORK_AREA as L,T,R,B]
using DalsaLin.Windows;

if (args.Length < 3)
{
	Console.Error.WriteLine("usage: WindowsExample FOLDER SECTION PLACEMENT_FILE [L,T,R,B]");
	return 1;
}
var work = (args.Length > 3 ? args[3] : "0,0,1920,1040").Split(',').Select(double.Parse).ToArray();

Console.WriteLine($"folder to open: {FolderToOpen.Check(args[0]) ?? "refused"}");
Console.WriteLine($"settings page: {ShellPage.SettingsUrl("http://127.0.0.1:5080", args[1])}");

// A placement that is missing or unreadable starts off the screen, so Fit has something to reclaim.
var saved = WindowPlacement.Load(args[2]);
var placement = (saved ?? new WindowPlacement(-4000, 200, 1280, 720, false)).Fit([(work[0], work[1], work[2], work[3])]);
placement.Save(args[2]);
Console.WriteLine($"placement: {(saved is null ? "none saved" : saved.ToString())} -> {placement}, saved to {args[2]}");

var child = ChildPlacement.CenterOn((placement.Left, placement.Top, placement.Width, placement.Height), 960, 680, (work[0], work[1], work[2], work[3]));
Console.WriteLine($"settings window over it: {child}");
var window = new PxRect(0, 0, (int)(placement.Width * 1.5), 60);
Console.WriteLine($"caption width at 150%: {TitleBar.CaptionWidth(new PxRect(window.R - 207, 0, window.R, 48), window, 1.5)} px");

// Two instances under one id: the second hands its arguments to the first.
var id = "DalsaLin.Example." + Environment.ProcessId;
using var first = new SingleInstance(id);
using var second = new SingleInstance(id);
var received = new TaskCompletionSource<string[]>();
first.Listen(handed => received.TrySetResult(handed));
Console.WriteLine($"second instance is first: {second.IsFirst}, signalled: {second.Signal(args)}");
Console.WriteLine($"first instance received: {string.Join(" ", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)))}");
return 0;
