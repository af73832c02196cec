// Stand-in for the phone: starts BelvaRo headless and reads commands from standard input, one a
// line, printing the current page after each (see README).
using BelvaRo.Host;

var app = HeadlessApp.Start();
app.WaitIdle();
Console.Write(app.Render());

string? line;
while ((line = Console.ReadLine()) is not null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    Console.WriteLine($"> {line}");
    try
    {
        if (!app.Execute(line))
        {
            Console.WriteLine("commands: tab report|settings, tap X, type NAME TEXT, search, back, show, sleep, resume");
            continue;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"! {ex.Message}");
        continue;
    }
    Console.Write(app.Render());
}

// The end of input closes the app, as going to the background does.
app.Sleep();
app.WaitIdle();
