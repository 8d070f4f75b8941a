// Stand-in for the DynamicProxyImplementation library, which no package registry serves.
// Only the members WcfLib calls: a proxy base class whose Try* members receive the calls made
// on an interface, and a factory that makes such proxies. Castle.Core's DynamicProxy generates the types.
using System;
using System.Reflection;
using Castle.DynamicProxy;

namespace DynamicProxyImplementation
{
	/// <summary>
	/// Base of the generated proxies: interface members end up in the Try* members below.
	/// </summary>
	public abstract class DynamicProxy
	{
		protected abstract bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result);

		protected virtual bool TrySetMember(Type interfaceType, string methodName, object value)
		{
			return false;
		}

		protected virtual bool TryGetMember(Type interfaceType, string methodName, out object result)
		{
			result = null;
			return false;
		}

		protected virtual bool TrySetEvent(Type interfaceType, string methodName, object value)
		{
			return false;
		}

		internal object Dispatch(Type interfaceType, MethodInfo method, object[] args)
		{
			string name = method.Name;
			object result = null;
			bool done;
			if (method.IsSpecialName && name.StartsWith("get_"))
				done = TryGetMember(interfaceType, name.Substring(4), out result);
			else if (method.IsSpecialName && name.StartsWith("set_"))
				done = TrySetMember(interfaceType, name.Substring(4), args[0]);
			else if (method.IsSpecialName && (name.StartsWith("add_") || name.StartsWith("remove_")))
				done = TrySetEvent(interfaceType, name.Substring(name.IndexOf('_') + 1), args[0]);
			else
				done = TryInvokeMember(interfaceType, name, args, out result);

			if (!done)
				throw new NotSupportedException(interfaceType.Name + "." + name);
			if (result == null && method.ReturnType.IsValueType && method.ReturnType != typeof(void))
				result = Activator.CreateInstance(method.ReturnType);
			return result;
		}
	}

	/// <summary>
	/// Generates the proxy types (once per proxy class and interface, cached by Castle).
	/// </summary>
	public class DynamicInterfaceImplementor
	{
		private static readonly ProxyGenerator generator = new ProxyGenerator();

		internal object Implement(Type proxyType, Type interfaceType)
		{
			return generator.CreateClassProxy(proxyType, new[] { interfaceType }, new Interceptor(interfaceType));
		}

		private class Interceptor : IInterceptor
		{
			private readonly Type interfaceType;

			public Interceptor(Type interfaceType)
			{
				this.interfaceType = interfaceType;
			}

			public void Intercept(IInvocation invocation)
			{
				if (!invocation.Method.DeclaringType.IsInterface)
				{
					invocation.Proceed();
					return;
				}
				invocation.ReturnValue = ((DynamicProxy)invocation.Proxy).Dispatch(interfaceType, invocation.Method, invocation.Arguments);
			}
		}
	}

	public class DynamicProxyFactory<TProxy> where TProxy : DynamicProxy
	{
		private readonly DynamicInterfaceImplementor implementor;

		public DynamicProxyFactory(DynamicInterfaceImplementor implementor)
		{
			this.implementor = implementor;
		}

		public TInterface CreateDynamicProxy<TInterface>() where TInterface : class
		{
			return (TInterface)implementor.Implement(typeof(TProxy), typeof(TInterface));
		}
	}
}
