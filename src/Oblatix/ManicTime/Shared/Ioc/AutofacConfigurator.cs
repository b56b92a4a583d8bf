using System.Reflection;
using Autofac;

namespace Oblatix.ManicTime.Shared.Ioc;

/// <summary>
/// Collects instances and assemblies; Configure registers the instances and every Autofac module
/// of each assembly once, and builds the container.
/// </summary>
public class AutofacConfigurator
{
    private readonly ContainerBuilder _builder = new();
    private readonly HashSet<Assembly> _assemblies = new();

    public AutofacConfigurator WithInstance<T>(T instance) where T : class
    {
        _builder.RegisterInstance(instance);
        return this;
    }

    public AutofacConfigurator WithAssembly(Assembly assembly)
    {
        _assemblies.Add(assembly);
        return this;
    }

    public IServiceLocator Configure()
    {
        _builder.RegisterAssemblyModules(_assemblies.ToArray());
        return new AutofacServiceLocator(_builder.Build());
    }

    private class AutofacServiceLocator : IServiceLocator
    {
        private readonly IContainer _container;

        public AutofacServiceLocator(IContainer container) => _container = container;

        public T GetInstance<T>() => _container.Resolve<T>();
    }
}
