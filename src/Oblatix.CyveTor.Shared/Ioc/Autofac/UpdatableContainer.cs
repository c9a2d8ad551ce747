using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Autofac;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Autofac.Core.Resolving;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

/// <summary>
/// An Autofac container that can take registrations after it is built (Autofac itself no longer can): each update
/// begins a lifetime scope over the current one that holds the new registrations, and the container resolves from
/// the newest scope. It registers itself as the <see cref="IContainer"/>.
/// </summary>
public sealed class UpdatableContainer : IContainer
{
    private static readonly FieldInfo ConfigurationCallbacks =
        typeof(ContainerBuilder).GetField("_configurationCallbacks", BindingFlags.NonPublic | BindingFlags.Instance)
        ?? throw new MissingFieldException(nameof(ContainerBuilder), "_configurationCallbacks");

    private IContainer _root = null!;
    private ILifetimeScope _current = null!;
    private readonly Stack<ILifetimeScope> _updateScopes = new();

    private UpdatableContainer()
    {
    }

    public static UpdatableContainer Build(ContainerBuilder builder)
    {
        var container = new UpdatableContainer();
        builder.RegisterInstance(container).As<IContainer>().ExternallyOwned();

        // Server-wide components are made in the root scope, which never sees later updates: those that ask for a
        // scope or a service provider get the container, which resolves from the newest scope, and services that only
        // an update registered (such as ASP.NET's) come from the newest scope.
        builder.ComponentRegistryBuilder.Registered += (_, registered) =>
        {
            if (registered.ComponentRegistration.Lifetime is RootScopeLifetime)
            {
                registered.ComponentRegistration.PipelineBuilding += (_, pipeline) => pipeline.Use(PipelinePhase.ParameterSelection,
                    (context, next) =>
                    {
                        context.ChangeParameters(context.Parameters.Append(new TypedParameter(typeof(ILifetimeScope), container))
                            .Append(new TypedParameter(typeof(IServiceProvider), new AutofacServiceProvider(container)))
                            .Append(new ResolvedParameter(
                                (parameter, componentContext) => (!componentContext.IsRegistered(parameter.ParameterType) ||
                                                                  IsConfiguredOnlyByUpdate(parameter.ParameterType, componentContext)) &&
                                                                 container._current.IsRegistered(parameter.ParameterType),
                                (parameter, _) => container._current.Resolve(parameter.ParameterType))));
                        next(context);
                    });
            }
        };
        container._root = builder.Build();
        container._current = container._root;
        return container;
    }

    /// <summary>
    /// Whether the type is options (<see cref="IOptions{TOptions}"/>, its monitor or snapshot) that the root never
    /// configures, such as an ASP.NET authentication scheme's: those are read where an update configured them.
    /// </summary>
    private static bool IsConfiguredOnlyByUpdate(Type type, IComponentContext root) =>
        type.IsGenericType && type.GetGenericTypeDefinition() is var definition &&
        (definition == typeof(IOptions<>) || definition == typeof(IOptionsMonitor<>) || definition == typeof(IOptionsSnapshot<>)) &&
        !root.IsRegistered(typeof(IConfigureOptions<>).MakeGenericType(type.GetGenericArguments())) &&
        !root.IsRegistered(typeof(IPostConfigureOptions<>).MakeGenericType(type.GetGenericArguments()));

    /// <summary>
    /// Adds the builder's registrations; they override earlier registrations of the same services.
    /// </summary>
    public void Update(ContainerBuilder builder)
    {
        var callbacks = ((IEnumerable<global::Autofac.Builder.DeferredCallback>)ConfigurationCallbacks.GetValue(builder)!).ToArray();
        _current = _current.BeginLifetimeScope(scopeBuilder => callbacks.Each(c => scopeBuilder.RegisterCallback(c.Callback)));
        _updateScopes.Push(_current);
    }

    public DiagnosticListener DiagnosticSource => _root.DiagnosticSource;

    public IDisposer Disposer => _current.Disposer;

    public object Tag => _current.Tag;

    public IComponentRegistry ComponentRegistry => _current.ComponentRegistry;

    public event EventHandler<LifetimeScopeBeginningEventArgs>? ChildLifetimeScopeBeginning
    {
        add => _current.ChildLifetimeScopeBeginning += value;
        remove => _current.ChildLifetimeScopeBeginning -= value;
    }

    public event EventHandler<LifetimeScopeEndingEventArgs>? CurrentScopeEnding
    {
        add => _current.CurrentScopeEnding += value;
        remove => _current.CurrentScopeEnding -= value;
    }

    public event EventHandler<ResolveOperationBeginningEventArgs>? ResolveOperationBeginning
    {
        add => _current.ResolveOperationBeginning += value;
        remove => _current.ResolveOperationBeginning -= value;
    }

    public ILifetimeScope BeginLifetimeScope() => _current.BeginLifetimeScope();

    public ILifetimeScope BeginLifetimeScope(object tag) => _current.BeginLifetimeScope(tag);

    public ILifetimeScope BeginLifetimeScope(Action<ContainerBuilder> configurationAction) =>
        _current.BeginLifetimeScope(configurationAction);

    public ILifetimeScope BeginLifetimeScope(object tag, Action<ContainerBuilder> configurationAction) =>
        _current.BeginLifetimeScope(tag, configurationAction);

    public ILifetimeScope BeginLoadContextLifetimeScope(AssemblyLoadContext loadContext, Action<ContainerBuilder>? configurationAction) =>
        _current.BeginLoadContextLifetimeScope(loadContext, configurationAction);

    public ILifetimeScope BeginLoadContextLifetimeScope(object tag, AssemblyLoadContext loadContext, Action<ContainerBuilder>? configurationAction) =>
        _current.BeginLoadContextLifetimeScope(tag, loadContext, configurationAction);

    public object ResolveComponent(in ResolveRequest request) => _current.ResolveComponent(request);

    /// <summary>
    /// Disposes the update scopes, newest first, and the root container.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        while (_updateScopes.TryPop(out var scope))
        {
            await scope.DisposeAsync().ConfigureAwait(false);
        }

        await _root.DisposeAsync().ConfigureAwait(false);
    }
}
