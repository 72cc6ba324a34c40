/*
 * Exercises ClientRequestHandler against the stub Agent, DiagnosticManager and TelemetryCollector.
 * Wire loads the handler first, then the given plugins, and then signals start. Each test sends
 * requests and checks results, progress reports, errors and initialization state. Manager is one
 * static instance shared by all tests, holding an electricity Meter datatype with items M1 and M2
 * and a gas Pipe datatype with item P1. Start wires the handler to that manager alone.
 */
using Xunit;
using Torritix.TechHub.Client.Framework.Common.Annotations;
using Torritix.TechHub.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticManager.Interfaces;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Metadata;

public class ClientRequestHandlerTests
{
	/// <summary>
	/// Serves as the diagnostic type of both datatypes.
	/// </summary>
	private enum Check { Voltage, Clock }

	/// <summary>
	/// The ids are new on every run, so tests compare against Meter.Id and Pipe.Id rather than
	/// literals.
	/// </summary>
	private static readonly DiagnosticDatatypeMetadata Meter = new(Guid.NewGuid(), "Meter", CommodityType.Electricity, typeof(Check));
	private static readonly DiagnosticDatatypeMetadata Pipe = new(Guid.NewGuid(), "Pipe", CommodityType.Gas, typeof(Check));
	private static readonly DiagnosticManager Manager = new(
		new Datatype(Meter, new() { ["M1"] = [Check.Voltage, Check.Clock], ["M2"] = [Check.Clock] }),
		new Datatype(Pipe, new() { ["P1"] = [Check.Clock] }));

	/// <summary>
	/// Returns the agent as well, so a test can load more plugins after start, as the first test
	/// does with Manager.
	/// </summary>
	private static (Agent, ClientRequestHandler) Wire(params object[] plugins)
	{
		var agent = new Agent();
		var handler = new ClientRequestHandler(agent);
		agent.Load(handler);
		foreach (var plugin in plugins)
			agent.Load(plugin);
		handler.OnStartPlugin();
		return (agent, handler);
	}

	private static ClientRequestHandler Start() => Wire(Manager).Item2;

	/// <summary>
	/// Turns a lambda into a progress sink, so a test can collect reports or act in the middle of a
	/// run.
	/// </summary>
	private class Reporter(Action<ProgressUpdate> report) : IProgress<ProgressUpdate>
	{
		public void Report(ProgressUpdate value) => report(value);
	}

	[Fact]
	public async Task RequestsWaitForTheDiagnosticManagerAndTheStateFollows()
	{
		// No plugins are loaded, so the diagnostic manager is absent while the request is made.
		var (agent, handler) = Wire();
		var notifications = 0;
		handler.InitializationStateNotification += (_, _) => notifications++;
		var request = handler.GetMetadataAsync(Meter.Id, default);
		// A pass only shows the request did not finish within 200 ms; that is the window it has to
		// wrongly complete.
		await Task.Delay(200);
		Assert.False(request.IsCompleted);
		Assert.Equal(InitializationState.NotInitialized, await handler.GetCurrentInitializationStateAsync());
		// Loading the manager must both complete the pending request and move the state to
		// Initialized, with exactly one notification raised.
		agent.Load(Manager);
		await request;
		Assert.Equal(InitializationState.Initialized, await handler.GetCurrentInitializationStateAsync());
		Assert.Equal(1, notifications);
	}

	[Fact]
	public async Task InfoCarriesThePluginIdAndStopCancelsARunInFlight()
	{
		var handler = Start();
		// Reads the id from the attribute's first constructor argument through attribute data,
		// because PluginAttribute keeps no property for it.
		var plugin = typeof(ClientRequestHandler).GetCustomAttributesData().Single(a => a.AttributeType == typeof(PluginAttribute));
		Assert.Equal(Guid.Parse((string)plugin.ConstructorArguments[0].Value!), handler.GetAgentPluginInfo().PluginGuid);
		// The first progress report, sent after M1, stops the plugin. The test expects the run to
		// fail with an Exception whose inner exception is an OperationCanceledException.
		var run = handler.RunDiagnosticAsync(Meter.Id, ["M1", "M2"], null, new Reporter(_ => handler.OnStopPlugin()), default);
		Assert.IsAssignableFrom<OperationCanceledException>((await Assert.ThrowsAsync<Exception>(() => run)).InnerException);
	}

	[Fact]
	public async Task MetadataOfOneDatatypeIsTheAskedOne() => Assert.Equal(Pipe, await Start().GetMetadataAsync(Pipe.Id, default));

	[Fact]
	public async Task AllMetadataIsEveryDatatypeTheManagerHolds() =>
		Assert.Equal([Meter, Pipe], await Start().GetAllMetadataAsync(default).ToListAsync());

	[Fact]
	public async Task MetadataByCommodityIsOnlyThatCommodity() =>
		Assert.Equal([Pipe], await Start().GetMetadataByCommodityAsync(CommodityType.Gas, default).ToListAsync());

	[Fact]
	public async Task ItemIdsComeWithTheirDiagnosticTypeNames()
	{
		var (metadata, itemIds) = Assert.Single(await Start().GetMetadataAndItemIdsByCommodityAsync(CommodityType.Electricity, default).ToListAsync());
		Assert.Equal(Meter, metadata);
		// Item types appear as their enum member names, e.g. "M1: Voltage Clock".
		Assert.Equal(["M1: Voltage Clock", "M2: Clock"], itemIds.Select(item => $"{item.itemId}: {string.Join(' ', item.itemTypes)}"));
	}

	[Fact]
	public async Task RunDropsBlankIdsReportsProgressAndWrapsFailures()
	{
		var handler = Start();
		var reports = new List<ProgressUpdate>();
		// The blank entries "" and " " are expected to be dropped before the run, so progress
		// counts against 2 items, not 4: the reports are (1, 2) and then (2, 2).
		var results = await handler.RunDiagnosticAsync(Meter.Id, ["M1", "", " ", "M2"], null, new Reporter(reports.Add), default);
		Assert.Equal(["M1", "M2"], results.Select(result => result.ItemId));
		Assert.Equal([new(1, 2), new(2, 2)], reports);
		// M9 is not a key of Meter's items, so the stub's dictionary lookup throws
		// KeyNotFoundException. The test expects it wrapped in an Exception whose message names
		// the method and the datatype id.
		var failure = await Assert.ThrowsAsync<Exception>(() => handler.RunDiagnosticAsync(Meter.Id, ["M9"], null, null, default));
		Assert.IsType<KeyNotFoundException>(failure.InnerException);
		Assert.Contains($"{nameof(handler.RunDiagnosticAsync)} on {Meter.Id}", failure.Message);
	}

	[Fact]
	public async Task TelemetryNeedsNoManagerAndFailuresGiveTheDefault()
	{
		// The two readings differ only by date, one day apart, so they become the previous and
		// current entries.
		CommodityDataCommonFormat previous = new(Meter.Id, CommodityType.Electricity, new DateTime(2026, 12, 12), 1),
			current = previous with { Date = new DateTime(2026, 12, 13) };
		// The third reading shares current's date but carries Pipe's plugin id, so filtering by
		// Meter.Id must drop it. No manager is loaded, yet telemetry requests are still expected
		// to complete.
		var (_, handler) = Wire(new TelemetryCollector(previous, current, current with { PluginId = Pipe.Id }));
		var telemetry = await handler.GetTelemetryDataAsync([Meter.Id], [], default);
		Assert.Equal((previous, current, "2026-12-12", "2026-12-13"), (telemetry.PreviousD1Data.Single(), telemetry.CurrentD1Data.Single(), telemetry.startDate, telemetry.endDate));
		// The stub throws ArgumentException for an unknown property name. The handler is expected
		// to return the default tuple, with all four parts null, instead of throwing.
		Assert.Equal(default, await handler.GetTelemetryDataAsync([Meter.Id], [new SearchParam("Unknown", "1")], default));
	}
}
