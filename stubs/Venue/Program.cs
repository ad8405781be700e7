// Stand-in for the brokers' venues (Alpaca, Binance, Coinbase, the IBKR Client Portal gateway and
// moomoo OpenD), which cannot be reached from here: one program that replays a CSV of ticks as the
// market and serves each broker's published protocol subset over it, so TaldeTo's broker clients
// run for real against it; with --models DIR it also stands in for the model server the ML gates
// download from. Start: dotnet run --project stubs/Venue -- --ticks tests/data/ticks.csv --port 5800
using TaldeTo.Venue;

await using var venue = await Venue.StartAsync(VenueOptions.Parse(args));
Console.WriteLine($"TaldeTo venue stand-in: {venue.Url}, OpenD on port {venue.OpendPort} ({string.Join(", ", venue.Market.Symbols)})");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
