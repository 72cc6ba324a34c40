// The start: does the plugin host's part (load the plugins, start, one request, stop) with the stand-ins in stubs/.
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticManager.Interfaces;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Metadata;

// Fixed ids let a caller name these datatypes on the command line for metadata and run. The same
// Guid is also the plugin id of that commodity's readings, so it serves as the telemetry argument
// too.
var meter = new Guid("11111111-1111-1111-1111-111111111111");
var pipe = new Guid("22222222-2222-2222-2222-222222222222");
// Each datatype gets readings on day and on the day before. The telemetry stub takes the latest
// matching date as current and the day before it as previous, so both lists come back filled.
var day = new DateTime(2026, 12, 13);
var agent = new Agent();
// The handler is loaded before the plugins it reads from, as the tests' Wire helper also does.
var handler = new ClientRequestHandler(agent);
agent.Load(handler);
// Each item id maps to the checks that run returns for it. For example, "run <meter id> M1" prints
// "M1: Voltage, Clock".
agent.Load(new DiagnosticManager(
	new Datatype(new DiagnosticDatatypeMetadata(meter, "Meter", CommodityType.Electricity, typeof(MeterCheck)),
		new() { ["M1"] = [MeterCheck.Voltage, MeterCheck.Clock], ["M2"] = [MeterCheck.Clock] }),
	new Datatype(new DiagnosticDatatypeMetadata(pipe, "Pipe", CommodityType.Gas, typeof(PipeCheck)),
		new() { ["P1"] = [PipeCheck.Pressure, PipeCheck.Leak], ["P2"] = [PipeCheck.Leak] })));
// With no search parameters, "telemetry <meter id>" gives the 41.5 reading as previous and the
// 43.25 reading as current.
agent.Load(new TelemetryCollector(
	new(meter, CommodityType.Electricity, day.AddDays(-1), 41.5),
	new(meter, CommodityType.Electricity, day, 43.25),
	new(pipe, CommodityType.Gas, day.AddDays(-1), 7.5),
	new(pipe, CommodityType.Gas, day, 8)));
// Start is signalled only after every plugin is loaded, and stop is signalled once the single
// request has finished.
handler.OnStartPlugin();
var ct = CancellationToken.None;
switch (args.FirstOrDefault())
{
	case "info":
		Console.WriteLine(handler.GetAgentPluginInfo());
		break;
	case "metadata":
		// Guid.Parse throws FormatException on a malformed id, and args[1] throws
		// IndexOutOfRangeException when no id is given.
		Console.WriteLine(await handler.GetMetadataAsync(Guid.Parse(args[1]), ct));
		break;
	case "all":
		await foreach (var metadata in handler.GetAllMetadataAsync(ct))
			Console.WriteLine(metadata);
		break;
	case "commodity":
		// Parsing ignores case, so "gas" selects Gas. A name that is not a CommodityType member
		// throws ArgumentException.
		await foreach (var metadata in handler.GetMetadataByCommodityAsync(Enum.Parse<CommodityType>(args[1], true), ct))
			Console.WriteLine(metadata);
		break;
	case "items":
		await foreach (var (metadata, itemIds) in handler.GetMetadataAndItemIdsByCommodityAsync(Enum.Parse<CommodityType>(args[1], true), ct))
		{
			Console.WriteLine(metadata);
			foreach (var (itemId, itemTypes) in itemIds)
				Console.WriteLine($"  {itemId}: {string.Join(", ", itemTypes)}");
		}
		break;
	case "run":
		// Every argument after the datatype id is an item id. ConsoleProgress prints each update,
		// e.g. "progress 1/2".
		foreach (var item in await handler.RunDiagnosticAsync(Guid.Parse(args[1]), args[2..].ToList(), null, new ConsoleProgress(), ct))
			Console.WriteLine($"{item.ItemId}: {string.Join(", ", item.DiagnosticTypes)}");
		break;
	case "telemetry":
		// Each argument is split at its first '=' only, so "Value=43.25" gives Name "Value" and
		// Value "43.25". An argument without '=' yields a single-element array, so pair[1] throws.
		var searchParams = args[2..].Select(arg => arg.Split('=', 2)).Select(pair => new SearchParam(pair[0], pair[1])).ToList();
		var (previous, current, startDate, endDate) = await handler.GetTelemetryDataAsync([Guid.Parse(args[1])], searchParams, ct);
		// Any of the four parts can be null, which the test
		// TelemetryNeedsNoManagerAndFailuresGiveTheDefault expects after a failure; null lists
		// print as empty and null dates as "(none)".
		Console.WriteLine($"previous {startDate ?? "(none)"}: {string.Join("; ", previous ?? [])}");
		Console.WriteLine($"current {endDate ?? "(none)"}: {string.Join("; ", current ?? [])}");
		break;
	default:
		Console.WriteLine("usage: info | metadata <datatype> | all | commodity <type> | items <type> | run <datatype> <item>... | telemetry <plugin> [Name=Value]...");
		break;
}
handler.OnStopPlugin();

enum MeterCheck { Voltage, Clock }

enum PipeCheck { Pressure, Leak }

class ConsoleProgress : IProgress<ProgressUpdate>
{
	public void Report(ProgressUpdate value) => Console.WriteLine($"progress {value.ItemsDone}/{value.ItemsTotal}");
}
