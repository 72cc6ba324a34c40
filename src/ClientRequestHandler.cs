/*
 * Serves client requests about diagnostic datatypes by forwarding them to a diagnostic manager
 * plugin resolved through a dependency helper, and serves telemetry requests through a telemetry
 * collector plugin. Readiness is tracked by two flags, one set when the manager dependency arrives
 * and one when the base handler reports Initialized; whichever arrives last lets the notification
 * support signal initialization. Each diagnostic-manager request first waits for that start
 * signal, then calls the manager with a linked token, and wraps and logs any failure before
 * rethrowing it. Telemetry requests skip the wait and return a default result on failure.
 */
namespace Torritix.TechHub.Diagnostics;

#region Using Directives

using System.Runtime.CompilerServices;
using Client.Framework.Common;
using Client.Framework.Common.Annotations;
using Client.Framework.Interfaces;
using Common.Diagnostics.PluginInformation;
using DataManager.Interfaces;
using DiagnosticManager.Interfaces;
using DiagnosticResults;
using global::Torritix.TechHub.Common;
using global::Torritix.TechHub.Common.Diagnostics;
using global::Torritix.TechHub.Common.Diagnostics.Log;
using global::Torritix.TechHub.Common.PluginInterfaces;
using global::Torritix.TechHub.Diagnostics.TelemetryCollector.Interfaces;
using global::Torritix.TechHub.Diagnostics.Metadata;
using global::Torritix.TechHub.Metadata;
using Sdk.Common;
using Sdk.Common.Identifiers;
using Sdk.Common.PluginInterfaces;
using Sdk.Common.PluginInterfaces.ClientRequestHandler;
using Sdk.Common.PluginInterfaces.DataManager;
using Sdk.Common.Utilities.BaseClasses;
using Sdk.Common.Utilities.Extensions;
using Sdk.Common.Utilities.Helpers;
using Sdk.Metadata;

#endregion

// The plugin attributes identify the plugin to the plugin framework.
[Plugin("{df67dc9e-bb40-41f2-8e21-438db362a968}", ClientRequestHandler.Name, Version = ClientRequestHandler.Version,
	Description = ClientRequestHandler.Description)]
[Publisher(Name = "Torritix Technologies", Support = "PluginSupport", Website = "https://www.torritix.com")]
[PluginRequires(Id = "{cb149472-34f2-4f52-8229-9bcb6f0fc80f}", Version = "1.0.0.0",
	AllowDynamicResolving = true)]
[PluginRequires(Id = "{4c72ca2a-9a61-40f1-8805-ffef3b3ecf8f}", Version = "1.0.0.0", AllowDynamicResolving = true)]
[PluginRequires(Id = "{6b30d5eb-1856-43a6-850d-cef696069739}", Version = "1.0.0.0",
    AllowDynamicResolving = true)]
[PublishedInterface(typeof(IClientRequestHandler))]
[DependencyKnownTypes(typeof(IDiagnosticManager), typeof(IDataManager))]
public class ClientRequestHandler
	: BaseClientRequestHandler<IDataManager>,
		IClientRequestHandler
{
	#region Constants and Statics

	// Plugin-specific information.
	private const string Name = "Diagnostic Client Request Handler Plugin";
	/// <summary>
	/// Passed to the base constructor.
	/// </summary>
	private const string LogId = "DIAG_CRH";
	private const string Version = "1.0.0.0";
	private const string Description =
		"Server side client SDK for client registration, subscription of diagnostics datatypes and unregistration.";

	#endregion

	#region Data

	// Initialization notification support.
	private bool _baseInitialized;
	/// <summary>
	/// Set only from the dependency helper's callback and never reset, while the base flag can drop
	/// back to false.
	/// </summary>
	private bool _diagnosticManagerInitialized;
	private readonly InitializationNotificationSupport _notificationSupport;

	// Plugin helper
	private readonly PluginDependencyHelper _pluginHelper;

    // Plugin dependencies.
    private IDiagnosticManager? _diagnosticManager { get { return _pluginHelper.GetPlugin<IDiagnosticManager>(); } }
    /// <summary>
    /// Resolved on every access, so it can be null if the collector plugin is absent.
    /// </summary>
    private ITelemetryCollector? _telemetryDataCollector { get { return _pluginHelper.GetPlugin<ITelemetryCollector>(); } }

    #endregion

	public ClientRequestHandler(IAgent agent)
		: base(LogId)
	{
		// The callback runs when the IDiagnosticManager dependency is delivered; it marks that
		// side ready and tries to signal, which only succeeds if the base is also ready.
		_pluginHelper = new PluginDependencyHelper(agent, _log,
			[typeof(IDiagnosticManager)],
			_ =>
			{
				_diagnosticManagerInitialized = true;
				SignalInitialized();
			});

		// Both conditions must hold before initialization is signalled: the manager must resolve
		// and both readiness flags must be true.
		_notificationSupport = new InitializationNotificationSupport(this, _log,
		[
			() => _diagnosticManager != null,
			() => _diagnosticManagerInitialized && _baseInitialized
		]);
		// Re-raises the helper's notifications through this class's own event.
		_notificationSupport.InitializationStateNotification += (s, e) => InitializationStateNotification.SafeInvoke(s, e);

		// Intercept signals from our base class so we'll know when it is ready.
		Task.Run(async () =>
		{
			// The base keyword is needed because this class declares its own event with the same
			// name. Subscribing before reading the current state means a transition in between is
			// still seen; if the base is already Initialized, the direct call handles it.
			base.InitializationStateNotification += (s, e) => OnBaseInitialized(e.CurrentState);
			if (await base.GetCurrentInitializationStateAsync() == InitializationState.Initialized)
			{
				OnBaseInitialized(InitializationState.Initialized);
			}
		});
	}

    // IAgentPlugin implementation
    public AgentPluginInfo GetAgentPluginInfo()
	{
		return new AgentPluginInfo
		{
			PluginName = Name,
			PluginGuid = PluginInformation.Diagnostics.ClientRequestHandler.Guid,
			PluginVersion = Version,
			PluginDescription = Description,
			PluginEnabled = true,
			PluginApiVersion = Version
		};
	}

	// IAgentPlugin lifecycle implementation
	public void OnStartPlugin()
	{
		_log.Trace($"Starting {nameof(ClientRequestHandler)}...");
		// The Disposable writes the "Started" trace when the method scope ends.
		using var exitTrace = new Disposable(() => {_log.Trace($"Started {nameof(ClientRequestHandler)}.");}, _log);
	}

	public void OnStopPlugin()
	{
		_log.Trace($"Stopping {nameof(ClientRequestHandler)}...");
		using var exitTrace = new Disposable(() => { _log.Trace($"Stopped {nameof(ClientRequestHandler)}."); }, _log);

		// The null-conditional calls and the reset to null mean a repeated stop skips the token
		// source.
		_tokenSource?.Cancel();
		_tokenSource?.Dispose();
		_tokenSource = null;
	}

	// IClientRequestHandler implementation with IDataStreaming support
	public async Task<IDiagnosticDatatypeMetadata?> GetMetadataAsync(Guid datatypeId, CancellationToken ct)
	{
		// Blocks until initialization has been signalled, so the manager dependency has been
		// delivered before it is used.
		await _notificationSupport.WaitForStartAsync(ct);

		try
		{
			using var linkedToken = LinkToken(ct);
			return await _diagnosticManager!.GetDatatypeMetadataAsync(new DatatypeId(datatypeId), linkedToken.Token);
		}
		catch (Exception ex)
		{
			// WrapAndLog logs the failure and returns the exception to throw; the message carries
			// the datatype id.
			throw ex.WrapAndLog($"{nameof(GetMetadataAsync)} with datatypeId {datatypeId}", _log,
				"Failed to collect metadata");
		}
	}

	public async IAsyncEnumerable<IDiagnosticDatatypeMetadata> GetAllMetadataAsync(
		[EnumeratorCancellation] CancellationToken ct)
	{
		await _notificationSupport.WaitForStartAsync(ct);

		// The result is fetched in full before yielding, because C# does not allow yield return
		// inside a try block that has a catch clause; the linked token is disposed before
		// enumeration starts.
		IEnumerable<IDiagnosticDatatypeMetadata> allMetadata;

		try
		{
			using var linkedToken = LinkToken(ct);
			allMetadata = await _diagnosticManager!.GetAllDatatypeMetadataAsync(linkedToken.Token);
		}
		catch (Exception ex)
		{
			throw ex.WrapAndLog(nameof(GetAllMetadataAsync), _log, "Failed to collect metadata");
		}

		foreach (var metadata in allMetadata)
		{
			yield return metadata;
		}
	}

	public async IAsyncEnumerable<IDiagnosticDatatypeMetadata> GetMetadataByCommodityAsync(CommodityType commodityType,
		[EnumeratorCancellation] CancellationToken ct)
	{
		await _notificationSupport.WaitForStartAsync(ct);

		IEnumerable<IDiagnosticDatatypeMetadata> allMetadata;

		try
		{
			using var linkedToken = LinkToken(ct);
			allMetadata = await _diagnosticManager!.GetDatatypeMetadataByCommodityAsync(commodityType, linkedToken.Token);
		}
		catch (Exception ex)
		{
			throw ex.WrapAndLog(nameof(GetMetadataByCommodityAsync), _log, "Failed to collect metadata");
		}

		foreach (var metadata in allMetadata)
		{
			yield return metadata;
		}
	}

	/// <summary>
	/// Item types come back as names rather than enum values.
	/// </summary>
	public async IAsyncEnumerable<(IDiagnosticDatatypeMetadata Metadata, (string itemId, string[] itemTypes)[] ItemIds)>
		GetMetadataAndItemIdsByCommodityAsync(CommodityType commodityType,
			[EnumeratorCancellation] CancellationToken ct)
	{
		await _notificationSupport.WaitForStartAsync(ct);

		IEnumerable<(IDiagnosticDatatypeMetadata Metadata, IEnumerable<(string itemId, Enum[] itemType)>
			ItemIds)> allMetadata;

		try
		{
			using var linkedToken = LinkToken(ct);
			allMetadata = await _diagnosticManager!.GetMetadataAndItemIdsAsync(commodityType, linkedToken.Token);
		}
		catch (Exception ex)
		{
			throw ex.WrapAndLog(nameof(GetMetadataAndItemIdsByCommodityAsync), _log, "Failed to collect metadata");
		}

		foreach (var (metadata, itemIds) in allMetadata)
		{
			// Each item's enum values are turned into names of the enum type given by that
			// metadata's DiagnosticTypeType, so every item's type array becomes a string array of
			// the same length.
			yield return (metadata,
				itemIds.Select(s => (s.itemId, s.itemType.Select(e => Enum.GetName(metadata.DiagnosticTypeType, e)!).ToArray()))
					.ToArray());
		}
	}

	public async Task<List<IDiagnosticsDatatypeItem>> RunDiagnosticAsync(Guid datatypeId, List<string> itemIDs,
		IDiagnosticArguments? arguments, IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
	{
		await _notificationSupport.WaitForStartAsync(cancellationToken);

		try
		{
			using var linkedToken = LinkToken(cancellationToken);
			// Null, empty and whitespace ids are dropped before the call, e.g. ["a", "", " "]
			// becomes ["a"]. A null list throws here and is wrapped like any other failure.
			var items = itemIDs.Where(itemId => !string.IsNullOrWhiteSpace(itemId)).ToList();
			return await _diagnosticManager!.RunDiagnosticAsync(datatypeId, items, arguments, progress,
				linkedToken.Token);
		}
		catch (Exception ex)
		{
			throw ex.WrapAndLog($"{nameof(RunDiagnosticAsync)} on {datatypeId}", _log, "Diagnostic execution");
		}
	}

    /// <summary>
    /// Unlike the diagnostic methods, this one does not wait for initialization.
    /// </summary>
    public async Task<(List<CommodityDataCommonFormat> PreviousD1Data, List<CommodityDataCommonFormat> CurrentD1Data, string startDate, string endDate)> GetTelemetryDataAsync(List<Guid> pluginIDs, List<SearchParam> searchParams, CancellationToken cancellationToken)
    {
        try
        {
            _log.Info("Processing GetTelemetryDataAsync...");
            return await _telemetryDataCollector!.GetTelemetryDataAsync(pluginIDs, searchParams, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.Error($"{nameof(GetTelemetryDataAsync)} Error occurred: {ex}");
            // Callers get a tuple whose two lists and two strings are all null instead of an
            // exception.
            return default;
        }
    }

    #region IInitializationNotificationSupport implementation

	// Initialization notification support.
	public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

    public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
    {
        return await _notificationSupport.GetCurrentInitializationStateAsync();
    }

    #endregion

    #region Initialization notification support methods.

    // Update base-initialized status on initialization state.
    private void OnBaseInitialized(InitializationState state)
    {
	    // Any state other than Initialized sets the flag back to false, so a later report decides
	    // readiness again.
	    _baseInitialized = (state == InitializationState.Initialized);

	    // Signal conditions are met, if appropriate
		if (_baseInitialized)
	    {
		    SignalInitialized();
	    }
    }

    // If conditions permit, signal we're initialized.
    private void SignalInitialized()
    {
	    // Called from both the dependency callback and the base-state handler; only the call that
	    // finds every condition true signals.
	    if (_notificationSupport.InitializationConditionsMet())
	    {
		    _notificationSupport.SignalInitialization();
	    }
    }

    #endregion
}
