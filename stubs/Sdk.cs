// Stand-in for the plugin SDK, which can't be had here: logging, plugin information, the helpers and
// base class a client request handler is built on, and the shared data types the plugins exchange.
namespace Torritix.TechHub.Common
{
	public enum CommodityType { Electricity, Gas, Water }
}

namespace Torritix.TechHub.Common.Diagnostics
{
	public interface IDiagnosticArguments;
}

namespace Torritix.TechHub.Common.Diagnostics.Log
{
	public interface ILog
	{
		void Trace(string message);
		void Info(string message);
		void Error(string message);
	}

	public class Log(string id) : ILog
	{
		public void Trace(string message) => Write("TRACE", message);
		public void Info(string message) => Write("INFO", message);
		public void Error(string message) => Write("ERROR", message);

		private void Write(string level, string message) => Console.Error.WriteLine($"{level} {id} {message}");
	}
}

namespace Torritix.TechHub.Common.PluginInterfaces
{
	public record AgentPluginInfo
	{
		public string? PluginName { get; set; }
		public Guid PluginGuid { get; set; }
		public string? PluginVersion { get; set; }
		public string? PluginDescription { get; set; }
		public bool PluginEnabled { get; set; }
		public string? PluginApiVersion { get; set; }
	}
}

namespace Torritix.TechHub.Common.Diagnostics.PluginInformation
{
	public static class PluginInformation
	{
		public static class Diagnostics
		{
			public static class ClientRequestHandler
			{
				public static readonly Guid Guid = new("df67dc9e-bb40-41f2-8e21-438db362a968");
			}
		}
	}
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
	using Torritix.TechHub.Common.Diagnostics.Log;

	public static class Extensions
	{
		public static Exception WrapAndLog(this Exception exception, string operation, ILog log, string message)
		{
			log.Error($"{message} in {operation}: {exception}");
			return new Exception($"{message} in {operation}", exception);
		}

		public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T e) => handler?.Invoke(sender, e);
	}
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
	using Client.Framework.Interfaces;
	using Torritix.TechHub.Common.Diagnostics.Log;

	public class PluginDependencyHelper
	{
		private readonly IAgent _agent;
		private int _resolved;

		public PluginDependencyHelper(IAgent agent, ILog log, Type[] dependencies, Action<IAgent> onResolved)
		{
			_agent = agent;
			agent.PluginLoaded += (_, _) =>
			{
				if (dependencies.All(type => agent.GetPlugin(type) != null) && Interlocked.Exchange(ref _resolved, 1) == 0)
				{
					onResolved(agent);
				}
			};
		}

		public T? GetPlugin<T>() where T : class => _agent.GetPlugin(typeof(T)) as T;
	}
}

namespace Torritix.TechHub.Sdk.Common.Utilities.BaseClasses
{
	using Client.Framework.Interfaces;
	using Torritix.TechHub.Common.Diagnostics.Log;

	public abstract class BaseClientRequestHandler<TDataManager>(string logId)
	{
		protected ILog _log = new Log(logId);
		protected CancellationTokenSource? _tokenSource = new();

		public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification { add { } remove { } }

		public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(InitializationState.Initialized);

		protected CancellationTokenSource LinkToken(CancellationToken ct) => _tokenSource is { } source
			? CancellationTokenSource.CreateLinkedTokenSource(ct, source.Token)
			: CancellationTokenSource.CreateLinkedTokenSource(ct);
	}
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.ClientRequestHandler
{
	public interface IClientRequestHandler;
}

namespace Torritix.TechHub.DataManager.Interfaces
{
	public interface IDataManager;
}

namespace Torritix.TechHub.Sdk.Common
{
	public record ProgressUpdate(int ItemsDone, int ItemsTotal);
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
	public record DatatypeId(Guid Value);
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
	using Torritix.TechHub.Common;

	public interface IDiagnosticDatatypeMetadata
	{
		Guid Id { get; }
		string Name { get; }
		CommodityType Commodity { get; }
		Type DiagnosticTypeType { get; }
	}
}

namespace Torritix.TechHub.Sdk.Metadata
{
	using Torritix.TechHub.Common;
	using Torritix.TechHub.Diagnostics.Metadata;

	public record DiagnosticDatatypeMetadata(Guid Id, string Name, CommodityType Commodity, Type DiagnosticTypeType)
		: IDiagnosticDatatypeMetadata;
}

namespace Torritix.TechHub.Metadata
{
	using Torritix.TechHub.Diagnostics.Metadata;

	public record Datatype(IDiagnosticDatatypeMetadata Metadata, Dictionary<string, Enum[]> Items);
}

namespace Torritix.TechHub.DiagnosticResults
{
	public interface IDiagnosticsDatatypeItem
	{
		string ItemId { get; }
		Enum[] DiagnosticTypes { get; }
	}

	public record DiagnosticsDatatypeItem(string ItemId, Enum[] DiagnosticTypes) : IDiagnosticsDatatypeItem;
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
	using Torritix.TechHub.Common;

	public record CommodityDataCommonFormat(Guid PluginId, CommodityType Commodity, DateTime Date, double Value);

	public record SearchParam(string Name, string Value);
}
