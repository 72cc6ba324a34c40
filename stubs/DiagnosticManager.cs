// Stand-in for the diagnostic manager plugin, which can't be had here: it holds the datatypes it is
// given and answers from them.
namespace Torritix.TechHub.DiagnosticManager.Interfaces;

using Common;
using Common.Diagnostics;
using DiagnosticResults;
using Diagnostics.Metadata;
using Metadata;
using Sdk.Common;
using Sdk.Common.Identifiers;
using MetadataAndItemIds = (Diagnostics.Metadata.IDiagnosticDatatypeMetadata Metadata,
	IEnumerable<(string itemId, Enum[] itemType)> ItemIds);

public interface IDiagnosticManager
{
	Task<IDiagnosticDatatypeMetadata?> GetDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct);
	Task<IEnumerable<IDiagnosticDatatypeMetadata>> GetAllDatatypeMetadataAsync(CancellationToken ct);
	Task<IEnumerable<IDiagnosticDatatypeMetadata>> GetDatatypeMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct);
	Task<IEnumerable<MetadataAndItemIds>> GetMetadataAndItemIdsAsync(CommodityType commodityType,
		CancellationToken ct);
	Task<List<IDiagnosticsDatatypeItem>> RunDiagnosticAsync(Guid datatypeId, List<string> itemIds,
		IDiagnosticArguments? arguments, IProgress<ProgressUpdate>? progress, CancellationToken ct);
}

public class DiagnosticManager(params Datatype[] datatypes) : IDiagnosticManager
{
	private IEnumerable<Datatype> ByCommodity(CommodityType commodityType) =>
		datatypes.Where(datatype => datatype.Metadata.Commodity == commodityType);

	public Task<IDiagnosticDatatypeMetadata?> GetDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct) =>
		Task.FromResult(datatypes.FirstOrDefault(datatype => datatype.Metadata.Id == datatypeId.Value)?.Metadata);

	public Task<IEnumerable<IDiagnosticDatatypeMetadata>> GetAllDatatypeMetadataAsync(CancellationToken ct) =>
		Task.FromResult(datatypes.Select(datatype => datatype.Metadata));

	public Task<IEnumerable<IDiagnosticDatatypeMetadata>> GetDatatypeMetadataByCommodityAsync(CommodityType commodityType,
		CancellationToken ct) => Task.FromResult(ByCommodity(commodityType).Select(datatype => datatype.Metadata));

	public Task<IEnumerable<MetadataAndItemIds>> GetMetadataAndItemIdsAsync(CommodityType commodityType,
		CancellationToken ct) =>
		Task.FromResult(ByCommodity(commodityType).Select(datatype =>
			(datatype.Metadata, datatype.Items.Select(item => (item.Key, item.Value)))));

	public Task<List<IDiagnosticsDatatypeItem>> RunDiagnosticAsync(Guid datatypeId, List<string> itemIds,
		IDiagnosticArguments? arguments, IProgress<ProgressUpdate>? progress, CancellationToken ct) => Task.Run(() =>
	{
		var datatype = datatypes.Single(datatype => datatype.Metadata.Id == datatypeId);
		var results = new List<IDiagnosticsDatatypeItem>();
		foreach (var itemId in itemIds)
		{
			ct.ThrowIfCancellationRequested();
			results.Add(new DiagnosticsDatatypeItem(itemId, datatype.Items[itemId]));
			progress?.Report(new ProgressUpdate(results.Count, itemIds.Count));
		}
		return results;
	}, ct);
}
