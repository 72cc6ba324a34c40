// Stand-in for the plugin host (the agent) and its client framework, which can't be had here:
// the plugin attributes, the agent interface, initialization notification and a host that loads plugins.
namespace Torritix.TechHub.Client.Framework.Common.Annotations
{
	public class PluginAttribute : Attribute
	{
		public PluginAttribute(string id, string name) { }

		public string? Version { get; set; }
		public string? Description { get; set; }
	}

	public class PublisherAttribute : Attribute
	{
		public string? Name { get; set; }
		public string? Support { get; set; }
		public string? Website { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class PluginRequiresAttribute : Attribute
	{
		public string? Id { get; set; }
		public string? Version { get; set; }
		public bool AllowDynamicResolving { get; set; }
	}

	public class PublishedInterfaceAttribute : Attribute
	{
		public PublishedInterfaceAttribute(Type type) { }
	}

	public class DependencyKnownTypesAttribute : Attribute
	{
		public DependencyKnownTypesAttribute(params Type[] types) { }
	}
}

namespace Torritix.TechHub.Client.Framework.Interfaces
{
	public interface IAgent
	{
		event EventHandler? PluginLoaded;
		object? GetPlugin(Type type);
	}

	public enum InitializationState { NotInitialized, Initialized }

	public class InitializationStateEventArgs(InitializationState currentState) : EventArgs
	{
		public InitializationState CurrentState { get; } = currentState;
	}
}

namespace Torritix.TechHub.Client.Framework.Common
{
	using Interfaces;
	using Torritix.TechHub.Common.Diagnostics.Log;
	using Torritix.TechHub.Sdk.Common.Utilities.Extensions;

	public class InitializationNotificationSupport(object owner, ILog log, Func<bool>[] conditions)
	{
		private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

		public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

		public bool InitializationConditionsMet() => conditions.All(condition => condition());

		public void SignalInitialization()
		{
			if (_started.TrySetResult())
			{
				log.Info("Initialized");
				InitializationStateNotification.SafeInvoke(owner, new InitializationStateEventArgs(InitializationState.Initialized));
			}
		}

		public Task WaitForStartAsync(CancellationToken ct) => _started.Task.WaitAsync(ct);

		public ValueTask<InitializationState> GetCurrentInitializationStateAsync() =>
			ValueTask.FromResult(_started.Task.IsCompleted ? InitializationState.Initialized : InitializationState.NotInitialized);
	}

	public sealed class Disposable(Action action, ILog log) : IDisposable
	{
		public void Dispose()
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				log.Error($"Dispose failed: {ex}");
			}
		}
	}
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
	using Client.Framework.Interfaces;

	public class Agent : IAgent
	{
		private object[] _plugins = [];

		public event EventHandler? PluginLoaded;

		public void Load(object plugin)
		{
			_plugins = [.. _plugins, plugin];
			PluginLoaded?.Invoke(this, EventArgs.Empty);
		}

		public object? GetPlugin(Type type) => _plugins.FirstOrDefault(type.IsInstanceOfType);
	}
}
