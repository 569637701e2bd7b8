/*
 * Starts the panel stand-in by hand:
 *   dotnet run --project stubs/PanelServer -- [seed.json] [data folder] [url]
 * which default to the seed beside the program, a panel-data folder in the temp folder and
 * http://127.0.0.1:5080.
 */
using TvBroadcaster.Stubs;

var seed = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "seed.json");
var data = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "panel-data");
var url = args.Length > 2 ? args[2] : "http://127.0.0.1:5080";
await PanelServer.Create(seed, data, url).RunAsync();
