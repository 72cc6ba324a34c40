// Stand-in for the telemetry collector plugin, which can't be had here: it searches the readings it is
// given.
namespace Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;

using Sdk.Common.PluginInterfaces.DataManager;

public interface ITelemetryCollector
{
	Task<(List<CommodityDataCommonFormat> PreviousD1Data, List<CommodityDataCommonFormat> CurrentD1Data, string startDate,
		string endDate)> GetTelemetryDataAsync(List<Guid> pluginIDs, List<SearchParam> searchParams, CancellationToken ct);
}

public class TelemetryCollector(params CommodityDataCommonFormat[] readings) : ITelemetryCollector
{
	public Task<(List<CommodityDataCommonFormat> PreviousD1Data, List<CommodityDataCommonFormat> CurrentD1Data,
		string startDate, string endDate)> GetTelemetryDataAsync(List<Guid> pluginIDs, List<SearchParam> searchParams,
		CancellationToken ct)
	{
		var found = readings.Where(reading => pluginIDs.Contains(reading.PluginId)).ToList();
		foreach (var searchParam in searchParams)
		{
			var property = typeof(CommodityDataCommonFormat).GetProperty(searchParam.Name)
				?? throw new ArgumentException($"Unknown search parameter {searchParam.Name}");
			found = found.Where(reading => $"{property.GetValue(reading)}" == searchParam.Value).ToList();
		}
		if (found.Count == 0)
		{
			throw new InvalidOperationException("No telemetry data found");
		}
		var current = found.Max(reading => reading.Date.Date);
		var previous = current.AddDays(-1);
		return Task.FromResult((found.Where(reading => reading.Date.Date == previous).ToList(),
			found.Where(reading => reading.Date.Date == current).ToList(), $"{previous:yyyy-MM-dd}", $"{current:yyyy-MM-dd}"));
	}
}
