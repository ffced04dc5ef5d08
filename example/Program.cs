using System.Globalization;
using TalreVio.Ram.Example;
using TalreVio.Ram;

// Arguments: <instanceName> <runSeconds> <pollSeconds> [periodSeconds...]
var sink = new PrintingSink();
var periods = args.Skip(3).Select(Seconds).ToList();

using (var scheduler = new LorrovexQuartzRamScheduler(sink, args[0], threadPoolSize: 1, Seconds(args[2]), periods))
{
    scheduler.Start();
    Thread.Sleep(Seconds(args[1]));
}

// Dispose waits for a running tick, so the count is final here.
Console.WriteLine($"stopped after {sink.Ticks} ticks");

static TimeSpan Seconds(string text) => TimeSpan.FromSeconds(double.Parse(text, CultureInfo.InvariantCulture));
