// Stand-in for the Ninject container (not served here): a small working DI kernel with the members
// SalesVMLocator calls. Bindings are transient unless bound to a constant; an unbound concrete
// class is built through its greediest constructor that can be satisfied, as Ninject does.
using System.Reflection;

namespace Ninject
{
    public interface IContext
    {
        IKernel Kernel { get; }
    }

    public interface IBinding
    {
        Type Service { get; }
    }

    /// <summary>
    /// In Ninject each of these returns further syntax for scopes, names and conditions; here they
    /// return void and offer none of that.
    /// </summary>
    public interface IBindingToSyntax<T>
    {
        void To<TImplementation>() where TImplementation : T;
        void ToSelf();
        void ToMethod(Func<IContext, T> method);
        void ToConstant(T value);
    }

    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();
        IEnumerable<IBinding> GetBindings(Type service);
        object Get(Type service);
    }

    public static class ResolutionExtensions
    {
        public static T Get<T>(this IKernel kernel) => (T)kernel.Get(typeof(T));
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    public class StandardKernel : IKernel, IContext
    {
        private sealed class Binding : IBinding
        {
            public Type Service { get; init; }
            public Func<IContext, object> Create { get; set; }
            public object Constant { get; set; }
        }

        private sealed class Syntax<T> : IBindingToSyntax<T>
        {
            private readonly Binding _binding;
            private readonly StandardKernel _kernel;
            public Syntax(Binding binding, StandardKernel kernel) { _binding = binding; _kernel = kernel; }
            public void To<TImplementation>() where TImplementation : T =>
                _binding.Create = _ => _kernel.Build(typeof(TImplementation));
            public void ToSelf() => To<T>();
            public void ToMethod(Func<IContext, T> method) => _binding.Create = ctx => method(ctx);
            public void ToConstant(T value)
            {
                _binding.Constant = value;
                _binding.Create = _ => value;
            }
        }

        private readonly List<Binding> _bindings = new();

        IKernel IContext.Kernel => this;

        public IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding { Service = typeof(T) };
            _bindings.Add(binding);
            return new Syntax<T>(binding, this);
        }

        public IEnumerable<IBinding> GetBindings(Type service) =>
            _bindings.Where(b => b.Service == service).ToList();

        public object Get(Type service)
        {
            var bindings = _bindings.Where(b => b.Service == service && b.Create != null).ToList();
            if (bindings.Count > 1)
                throw new ActivationException($"More than one binding is available for {service.Name}.");
            if (bindings.Count == 1)
                return bindings[0].Create(this);
            if (IsSelfBindable(service))
                return Build(service);
            throw new ActivationException($"No binding is available for {service.Name}.");
        }

        private bool CanResolve(Type type) =>
            _bindings.Any(b => b.Service == type) || IsSelfBindable(type);

        private static bool IsSelfBindable(Type type) =>
            type.IsClass && !type.IsAbstract && type != typeof(string) && !type.ContainsGenericParameters;

        /// <summary>
        /// The constructor with the most parameters that can all be resolved (a parameter with a
        /// default value may stay unresolved) wins, as in Ninject.
        /// </summary>
        private object Build(Type type)
        {
            ConstructorInfo best = null;
            int bestScore = -1;
            foreach (var ctor in type.GetConstructors())
            {
                int score = 0;
                foreach (var p in ctor.GetParameters())
                {
                    if (CanResolve(p.ParameterType)) score++;
                    else if (!p.HasDefaultValue) { score = -1; break; }
                }
                if (score > bestScore) { best = ctor; bestScore = score; }
            }
            if (best == null)
                throw new ActivationException($"No usable constructor for {type.Name}.");
            var args = best.GetParameters()
                .Select(p => CanResolve(p.ParameterType) ? Get(p.ParameterType) : p.DefaultValue)
                .ToArray();
            return best.Invoke(args);
        }

        public void Dispose()
        {
            foreach (var constant in _bindings.Select(b => b.Constant).OfType<IDisposable>())
                constant.Dispose();
            _bindings.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
