// Stand-in for DryIoc: a container that builds services through the constructor whose arguments
// it can supply, keeps singletons, makes unregistered concrete classes, and gives Func factories
// whose arguments go to the constructor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace DryIoc
{
    public enum IfUnresolved
    {
        Throw,
        ReturnDefault
    }

    public interface IContainer
    {
        /// <summary>
        /// With ReturnDefault, a service that cannot be built gives null.
        /// </summary>
        object Resolve(Type serviceType, IfUnresolved ifUnresolved = IfUnresolved.Throw);

        T Resolve<T>();
    }

    public class Container : IContainer
    {
        private readonly Dictionary<Type, Registration> registrations = new Dictionary<Type, Registration>();

        /// <summary>
        /// An instance registration has no implementation type.
        /// </summary>
        private class Registration
        {
            public Type Implementation;
            public bool Singleton;
            public object Instance;
        }

        /// <summary>
        /// A later registration of the same service replaces the earlier one.
        /// </summary>
        internal void Register(Type service, Type implementation, bool singleton)
        {
            lock (registrations)
                registrations[service] = new Registration { Implementation = implementation, Singleton = singleton };
        }

        internal void RegisterInstance(Type service, object instance)
        {
            lock (registrations)
                registrations[service] = new Registration { Instance = instance };
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type serviceType, IfUnresolved ifUnresolved = IfUnresolved.Throw)
        {
            if (ifUnresolved == IfUnresolved.ReturnDefault && !CanResolve(serviceType, new HashSet<Type>()))
                return null;
            return Resolve(serviceType, new (Type, object)[0]);
        }

        /// <summary>
        /// Each argument goes to the first constructor parameter its type fits.
        /// </summary>
        internal object Resolve(Type serviceType, (Type Type, object Instance)[] arguments)
        {
            Registration registration;
            lock (registrations)
                registrations.TryGetValue(serviceType, out registration);
            if (registration == null)
                return IsFunc(serviceType) ? MakeFunc(serviceType) : Create(serviceType, arguments);
            if (registration.Implementation == null)
                return registration.Instance;
            if (!registration.Singleton)
                return Create(registration.Implementation, arguments);
            lock (registration)
                return registration.Instance ?? (registration.Instance = Create(registration.Implementation, arguments));
        }

        private object Create(Type type, (Type Type, object Instance)[] arguments)
        {
            var constructors = type.IsAbstract ? new ConstructorInfo[0] : type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).ToArray();
            var constructor = constructors.FirstOrDefault(c => c.GetParameters().All(p => CanSupply(p, arguments, new HashSet<Type> { type })));
            if (constructor == null)
            {
                var missing = constructors.FirstOrDefault()?.GetParameters().Where(p => !CanSupply(p, arguments, new HashSet<Type> { type }))
                    .Select(p => p.ParameterType.Name);
                // DryIoc throws its own ContainerException when a service cannot be resolved; this
                // stub throws InvalidOperationException instead.
                throw new InvalidOperationException($"Unable to resolve {type.FullName}" +
                    (missing == null ? ": it is not registered and is not a concrete class." : $": cannot supply {string.Join(", ", missing)}."));
            }
            var values = constructor.GetParameters().Select(p =>
            {
                var argument = arguments.FirstOrDefault(a => p.ParameterType.IsAssignableFrom(a.Type));
                if (argument.Type != null)
                    return argument.Instance;
                return CanResolve(p.ParameterType, new HashSet<Type> { type }) ? Resolve(p.ParameterType, new (Type, object)[0]) : p.DefaultValue;
            }).ToArray();
            try
            {
                return constructor.Invoke(values);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private bool CanSupply(ParameterInfo parameter, (Type Type, object Instance)[] arguments, HashSet<Type> building) =>
            arguments.Any(a => parameter.ParameterType.IsAssignableFrom(a.Type)) || CanResolve(parameter.ParameterType, building) || parameter.HasDefaultValue;

        /// <summary>
        /// building holds the types being made further up, so a cycle counts as unresolvable.
        /// </summary>
        private bool CanResolve(Type type, HashSet<Type> building)
        {
            lock (registrations)
            {
                if (registrations.ContainsKey(type))
                    return true;
            }
            if (IsFunc(type))
                return true;
            if (!type.IsClass || type.IsAbstract || type == typeof(string) || typeof(Delegate).IsAssignableFrom(type) || !building.Add(type))
                return false;
            var result = type.GetConstructors().Any(c => c.GetParameters().All(p => CanSupply(p, new (Type, object)[0], building)));
            building.Remove(type);
            return result;
        }

        /// <summary>
        /// Func is the only wrapper built here; DryIoc also supplies IEnumerable&lt;T&gt; and
        /// arrays of a service's registrations, which this stub cannot resolve unless they are
        /// registered themselves.
        /// </summary>
        private static bool IsFunc(Type type) =>
            type.IsGenericType && type.Namespace == "System" && type.Name.StartsWith("Func`");

        /// <summary>
        /// A Func&lt;A, ..., TService&gt; resolving TService with its arguments on each call.
        /// </summary>
        private Delegate MakeFunc(Type funcType)
        {
            var types = funcType.GetGenericArguments();
            var service = types.Last();
            var parameters = types.Take(types.Length - 1).Select(Expression.Parameter).ToArray();
            var call = Expression.Call(Expression.Constant(this), typeof(Container).GetMethod(nameof(ResolveWith), BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.Constant(service), Expression.Constant(parameters.Select(p => p.Type).ToArray()),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(funcType, Expression.Convert(call, service), parameters).Compile();
        }

        private object ResolveWith(Type service, Type[] types, object[] values) =>
            Resolve(service, types.Zip(values, (t, v) => (t, v)).ToArray());
    }
}
