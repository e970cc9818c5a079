using System;
using System.Reflection;

namespace QUANEVIK.ZALDETOR {
	/// <summary>
	/// Reflection helpers: create an object from a type or a type name, and call a method by
	/// name.
	/// </summary>
	public class Invoke {
		/// <summary>
		/// Creates an instance of the named type with the constructor matching args. The name is
		/// looked up with Type.GetType first, then in every assembly loaded in the AppDomain.
		/// </summary>
		public static object Constructor(string typeName, object[] args) {
			Type t = Type.GetType(typeName);
			if (t == null) {
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
					t = a.GetType(typeName);
					if (t != null)
						break;
				}
			}
			if (t == null)
				throw new TypeLoadException(string.Format("Type {0} not found", typeName));
			return Activator.CreateInstance(t, args);
		}

		/// <summary>Creates an instance with the parameterless constructor, public or not.</summary>
		public static object Constructor(Type t) {
			return Activator.CreateInstance(t, true);
		}

		/// <summary>
		/// Calls the method of t named methodName whose parameters fit args, on target (null for
		/// a static method), and returns its result.
		/// </summary>
		public static object RunWithParams(object target, Type t, string methodName, params object[] args) {
			return t.InvokeMember(methodName,
				BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
				null, target, args);
		}
	}
}
