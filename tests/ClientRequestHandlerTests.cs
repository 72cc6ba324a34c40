using Xunit;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticManager.Interfaces;
using Torritix.TechHub.Diagnostics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;

public class ClientRequestHandlerTests
{
	private enum Check { Voltage, Clock }

	private static readonly DiagnosticDatatypeMetadata Meter = new(Guid.NewGuid(), "Meter", CommodityType.Electricity, typeof(Check));
	private static readonly DiagnosticDatatypeMetadata Pipe = new(Guid.NewGuid(), "Pipe", CommodityType.Gas, typeof(Check));
	private static readonly DiagnosticManager Manager = new(
		new Datatype(Meter, new() { ["M1"] = [Check.Voltage, Check.Clock], ["M2"] = [Check.Clock] }),
		new Datatype(Pipe, new() { ["P1"] = [Check.Clock] }));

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

	[Fact]
	public async Task AllMetadataIsEveryDatatypeTheManagerHolds() =>
		Assert.Equal([Meter, Pipe], await Start().GetAllMetadataAsync(default).ToListAsync());
}
