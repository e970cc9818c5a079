using System;
using System.ComponentModel;
using System.Reflection;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Reflection binding to one named variable (a field or property) so settings code can read,
	/// write and save it by name. The variable is reached through a static member
	/// (Namespace.Type.Member[.more]), through a member path on an object ("Auth.LocalPass"), or
	/// through an IMultivarSwitchboard entry. Values travel as invariant-culture text: enums by
	/// name, byte[] as hex.
	/// </summary>
	public class VarInfo
	{
		const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

		public readonly string FullName;
		/// <summary>
		/// Configuration stores the value encrypted.
		/// </summary>
		public bool Crypto = false;
		/// <summary>
		/// Configuration saves the value even when it still equals the value seen at binding.
		/// </summary>
		public bool AlwaysSave = false;

		private readonly IMultivarSwitchboard switchboard;
		/// <summary>
		/// Null for a static member.
		/// </summary>
		private readonly object target;
		/// <summary>
		/// Member chain walked from target on every access, so replaced intermediate objects are
		/// followed; the last entry is the variable.
		/// </summary>
		private readonly MemberInfo[] path;
		/// <summary>
		/// The value as text when bound, i.e. the program's default before any settings load.
		/// </summary>
		private readonly string sDefault;

		private VarInfo(string FullName, IMultivarSwitchboard switchboard, object target, MemberInfo[] path)
		{
			this.FullName = FullName;
			this.switchboard = switchboard;
			this.target = target;
			this.path = path;
			this.sDefault = this.ValAsString();
		}

		#region Factories
		/// <summary>
		/// Binds a switchboard entry; null when the switchboard does not hold the name.
		/// </summary>
		public static VarInfo Create(string varName, IMultivarSwitchboard sb)
		{
			if (!sb.Contains(varName))
			{
				return null;
			}
			return new VarInfo(varName, sb, null, null);
		}

		/// <summary>
		/// Binds a static member named "Namespace.Type[.Nested].Member[.more]" of a type in the
		/// named assembly (null: this assembly or mscorlib); null when it does not resolve.
		/// </summary>
		public static VarInfo Create(string properName, string assemblyName)
		{
			string[] names = properName.Split('.');
			// The shortest prefix naming a type is the type; a following name may be a nested type.
			for (int i = 1; i < names.Length; i++)
			{
				Type t = FindType(string.Join(".", names, 0, i), assemblyName);
				if (t == null)
				{
					continue;
				}
				int j = i;
				for (; j < names.Length - 1; j++)
				{
					Type nt = t.GetNestedType(names[j], BindingFlags.Public | BindingFlags.NonPublic);
					if (nt == null)
					{
						break;
					}
					t = nt;
				}
				MemberInfo[] path = FindPath(t, names, j);
				if (path != null)
				{
					return new VarInfo(properName, null, null, path);
				}
			}
			return null;
		}

		/// <summary>
		/// Binds memberName (may be dotted, through nested objects) on target; properName becomes
		/// FullName. Null when a member is not found.
		/// </summary>
		public static VarInfo Create(string properName, object target, string memberName)
		{
			MemberInfo[] path = FindPath(target.GetType(), memberName.Split('.'), 0);
			if (path == null)
			{
				return null;
			}
			return new VarInfo(properName, null, target, path);
		}

		private static Type FindType(string typeName, string assemblyName)
		{
			if (assemblyName == null)
			{
				return Type.GetType(typeName, false);
			}
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (a.GetName().Name == assemblyName)
				{
					Type t = a.GetType(typeName, false);
					if (t != null)
					{
						return t;
					}
				}
			}
			return Type.GetType(typeName + ", " + assemblyName, false);
		}

		/// <summary>
		/// Resolves names[start..] as a chain of fields/properties starting on type t, each next
		/// name looked up on the declared type of the previous member.
		/// </summary>
		private static MemberInfo[] FindPath(Type t, string[] names, int start)
		{
			if (start >= names.Length)
			{
				return null;
			}
			MemberInfo[] path = new MemberInfo[names.Length - start];
			for (int i = 0; i < path.Length; i++)
			{
				MemberInfo[] found = t.GetMember(names[start + i], MemberTypes.Field | MemberTypes.Property, MemberFlags);
				if (found.Length == 0)
				{
					return null;
				}
				path[i] = found[0];
				t = MIGetType(found[0]);
			}
			return path;
		}
		#endregion Factories

		#region Instance
		private MemberInfo Member
		{
			get { return path[path.Length - 1]; }
		}

		/// <summary>
		/// The object holding the variable: target walked through all but the last member.
		/// </summary>
		private object Owner()
		{
			object o = target;
			for (int i = 0; i < path.Length - 1; i++)
			{
				o = MIGetValue(path[i], o);
			}
			return o;
		}

		/// <summary>
		/// Setting a string converts it to the variable's type.
		/// </summary>
		public object Val
		{
			get
			{
				if (switchboard != null)
				{
					return switchboard.GetValue(FullName);
				}
				return MIGetValue(Member, Owner());
			}
			set
			{
				if (switchboard != null)
				{
					if (value is string)
					{
						value = MIConvertValue(switchboard.GetType(FullName), (string) value);
					}
					switchboard.SetValue(FullName, value);
				}
				else
				{
					MISetValue(Member, Owner(), value);
				}
			}
		}

		public Type VarType()
		{
			if (switchboard != null)
			{
				return switchboard.GetType(FullName);
			}
			return MIGetType(Member);
		}

		public bool CanWrite
		{
			get
			{
				if (switchboard != null)
				{
					return switchboard.CanWrite(FullName);
				}
				return MICanWrite(Member);
			}
		}

		/// <summary>
		/// True when AlwaysSave is set or the value differs from the one seen at binding, so a
		/// settings file holds only what the user changed and stays out of the way of new defaults.
		/// </summary>
		public bool ShouldSave
		{
			get
			{
				return AlwaysSave || ValAsString() != sDefault;
			}
		}

		public string ValAsString()
		{
			return ValAsString(this.Val);
		}
		#endregion Instance

		#region MemberInfo helpers
		public static Type MIGetType(MemberInfo mi)
		{
			if (mi is FieldInfo)
			{
				return ((FieldInfo) mi).FieldType;
			}
			return ((PropertyInfo) mi).PropertyType;
		}

		/// <summary>
		/// False for readonly and const fields and for properties without a setter.
		/// </summary>
		public static bool MICanWrite(MemberInfo mi)
		{
			if (mi is FieldInfo)
			{
				FieldInfo fi = (FieldInfo) mi;
				return !fi.IsInitOnly && !fi.IsLiteral;
			}
			return ((PropertyInfo) mi).CanWrite;
		}

		/// <summary>
		/// obj is null for a static member.
		/// </summary>
		public static object MIGetValue(MemberInfo mi, object obj)
		{
			if (mi is FieldInfo)
			{
				return ((FieldInfo) mi).GetValue(obj);
			}
			return ((PropertyInfo) mi).GetValue(obj, null);
		}

		/// <summary>
		/// A string value is converted to the member's type first (MIConvertValue).
		/// </summary>
		public static void MISetValue(MemberInfo mi, object obj, object val)
		{
			if (val is string)
			{
				val = MIConvertValue(MIGetType(mi), (string) val);
			}
			if (mi is FieldInfo)
			{
				((FieldInfo) mi).SetValue(obj, val);
			}
			else
			{
				((PropertyInfo) mi).SetValue(obj, val, null);
			}
		}

		/// <summary>
		/// Text to a value of type t, the inverse of ValAsString: byte[] from hex, enums by name,
		/// everything else through its TypeConverter in the invariant culture.
		/// </summary>
		public static object MIConvertValue(Type t, string s)
		{
			if (t == typeof(string) || t == typeof(object))
			{
				return s;
			}
			if (t == typeof(byte[]))
			{
				return Raw.HexString2Buf(s);
			}
			if (t.IsEnum)
			{
				return Enum.Parse(t, s);
			}
			return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(s);
		}

		/// <summary>
		/// Value to text: null stays null, byte[] becomes hex, enums their name, everything else
		/// its TypeConverter text in the invariant culture.
		/// </summary>
		public static string ValAsString(object val)
		{
			if (val == null)
			{
				return null;
			}
			if (val is string)
			{
				return (string) val;
			}
			if (val is byte[])
			{
				return Raw.Buf2HexString((byte[]) val);
			}
			return TypeDescriptor.GetConverter(val.GetType()).ConvertToInvariantString(val);
		}
		#endregion MemberInfo helpers
	}
}
