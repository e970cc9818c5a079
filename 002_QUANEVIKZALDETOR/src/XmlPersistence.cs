/*
 * Writes an object graph to indented XML and reads it back, using reflection instead of
 * XmlSerializer while honouring its XmlIgnore and XmlAttribute markers. The constructor builds a
 * tree of Var nodes once from the root type. Only the root type and the types passed as nested are
 * expanded into child elements; every other type becomes text or an attribute. Serialize walks
 * that tree over an instance, and Deserialize walks it over an XmlElement, creating objects and
 * setting members matched by name. Test round-trips a sample object in debug builds.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace QUANEVIK.ZALDETOR
{
	public class XmlPersistence
	{
		protected readonly Var				root;
		protected readonly ArrayList		ComplexTypes;
	
		public XmlPersistence( Type t ) : this( t, null )
		{
		}
	
		public XmlPersistence( Type t, Type[] NestedTypes )
		{
			this.ComplexTypes = 
				NestedTypes == null? new ArrayList() : new ArrayList( NestedTypes );
			// The root type is added here so it is always expanded. Member types missing from this
			// list are written as flat text, not as nested elements.
			this.ComplexTypes.Add( t );
			this.root = new Var( t, ComplexTypes );
		}

		public void Serialize( Stream st, Object basevar )
		{
			XmlTextWriter tw = new XmlTextWriter( st, System.Text.Encoding.ASCII );
			tw.Formatting = System.Xml.Formatting.Indented;
			tw.WriteStartDocument();
			Serialize( tw, basevar );
			tw.WriteEndDocument();
			tw.Flush();
		}

		public void Serialize( XmlTextWriter tw, Object basevar )
		{
			// The match is exact, so an instance of a subclass is rejected.
			if ( basevar.GetType() != root.t )
				throw new ArgumentException(
					String.Format(
					"basevar expected to be of type {0} in order to serialize",
					this.root.t ) );
			root.Serialize( tw, root.t.Name, basevar );
		}
	
		public Object Deserialize( Stream st ) {
			XmlDocument doc = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities that the document
			// refers to.
			doc.XmlResolver = null;
			doc.Load( st );
			return Deserialize( doc.DocumentElement );
		}

		public Object Deserialize( XmlElement el )
		{
			// The document element must carry the root type's short name, which is the name
			// Serialize gives it.
			if ( el.Name != root.t.Name )
				throw new ArgumentException(
					String.Format(
					"xml element expected to be of type {0} in order to deserialize",
					this.root.t ) );
			return root.Deserialize( el );
		}

		protected class Var: IComparable
		{
			public readonly Type					t;
			public readonly bool					Attr;
			public readonly bool					Complex;
			public readonly MemberInfo			mi;		// may be null
			public readonly Var					vArrayEntry; // may be null

			private ArrayList						Children = new ArrayList();
			private Hashtable						ChildrenByName;

			public int CompareTo( Object o )
			{
				Var v = (Var)o;
				// Children are written in sorted order. XmlTextWriter needs attributes written
				// before any child content, so the Attr term decides their place, and the name
				// breaks ties.
				int x = -Stuff.Compare( Attr, v.Attr );
				if ( x==0 )
					x = this.Name.CompareTo( v.Name );
				return x;
			}

			public string Name
			{
				get
				{
					// The root and array entries have no member, so their element is named after
					// the type, e.g. each TestClassAB in ABS is written as a TestClassAB element.
					if ( mi == null )
						return t.Name;
					return mi.Name;
				}
			}
		
			public bool IsArray
			{
				get
				{
					// A byte[] is kept out of array handling so it is stored as one Base64 string.
					return
						t.IsArray &&
						t != typeof( Byte[] );
				}
			}		

			public Var( Type t, ArrayList ComplexTypes )
			{
				this.t = t;

				this.Complex = ComplexTypes.Contains( t );

				if ( IsArray )
				{
					// The element type comes from cutting the brackets off the full name, e.g.
					// "System.Int32[]" gives "System.Int32". When Type.GetType cannot resolve that
					// name, the listed types are searched by full name.
					String fname = t.FullName;
					int bracket = fname.IndexOf('[');
					fname = fname.Substring(0, bracket);
					Type u = Type.GetType( fname );
					if ( u == null )
					{
						foreach ( Type v in ComplexTypes )
						{
							if ( v.FullName == fname )
							{
								u = v;
								break;
							}
						}
					}
					this.vArrayEntry = new Var( u, ComplexTypes );
				}

				// Types that are not in the list get no children. Their value goes through the
				// string conversion instead.
				if ( !Complex )
					return;

				foreach ( PropertyInfo m in t.GetProperties() )
				{
					Var v = Create( m, ComplexTypes );
					if ( v != null )
						Children.Add(v);
				}

				// Static fields are skipped so that only per-instance state is stored.
				foreach ( FieldInfo m in t.GetFields() )
				{
					if ( m.IsStatic )
						continue;
					Var v = Create( m, ComplexTypes );
					if ( v != null )
						Children.Add(v);
				}
				this.FinalizeChildren();
			}
	
			protected void FinalizeChildren()
			{
				this.Children.Sort();
				this.ChildrenByName = new Hashtable();
				foreach ( Var v in this.Children )
				{
					this.ChildrenByName[ v.Name ] = v;
				}
			}

			/// <summary>
			/// The chained constructor builds the subtree from the member's type first. The member
			/// and its attribute flag are set afterwards.
			/// </summary>
			private Var( MemberInfo mi, bool Attr, ArrayList ComplexTypes ) : this( VarInfo.MIGetType(mi), ComplexTypes )
			{
				this.mi = mi;
				this.Attr = Attr;
			}
		
			public static Var Create( MemberInfo mi, ArrayList ComplexTypes )
			{
				// A member that cannot be written is left out, since Deserialize could not assign
				// it back.
				if ( !VarInfo.MICanWrite( mi ) )
					return null;

				bool	Attr = false;
				foreach ( Object o in mi.GetCustomAttributes( true ) )
				{
					if ( o is XmlIgnoreAttribute )
						return null;
					if ( o is XmlAttributeAttribute )
						Attr = true;
				}
		
				return new Var( mi, Attr, ComplexTypes );
			}

			public string GetStringVal( MemberInfo mi, Object basevar, bool Attr, out Object Val )
			{
				// The root has no member, so the object passed in is itself the value.
				Val = mi == null? basevar : VarInfo.MIGetValue( mi, basevar );
				String	sVal;
				if ( Val is Byte[] )
				{
					sVal = Base64.Encode((Byte[])Val);
					// Only element text gets line breaks every 76 characters; an attribute stays
					// on one line. SetStringVal strips whitespace before decoding, which undoes
					// the breaks.
					if ( !Attr )
						sVal = Format.InsertLineBreaks( sVal, 76 );
				}
				else
					sVal = VarInfo.ValAsString( Val );
				return sVal;
			}
		
			public void SetStringVal( Object basevar, string sVal )
			{
				// A missing value leaves the member as the constructor set it.
				if ( sVal == null )
					return;
				if ( t == typeof( byte[] ) )
				{
					sVal = Stuff.KillWhitespace( sVal );
					byte[]	val = Base64.Decode( sVal );
					VarInfo.MISetValue( mi, basevar, val );
				}
				else
					VarInfo.MISetValue( mi, basevar, sVal );
			}
		
			public Object Deserialize( XmlElement node )
			{
				// A fresh instance of this.t is created first, which is why the test classes
				// declare parameterless constructors.
				Object base_object = Invoke.Constructor( this.t );
			
				// load attributes...
				foreach ( XmlAttribute xa in node.Attributes )
				{
					// Attributes and elements whose names match no child are ignored.
					Var v = (Var)Stuff.HashTableFind( this.ChildrenByName, xa.Name, null );
					if ( v != null )
						v.SetStringVal( base_object, xa.Value );
				}
			
				foreach ( XmlNode n in node.ChildNodes )
				{
					if ( n is XmlElement )
					{
						XmlElement e = (XmlElement)n;
						Var v = (Var)Stuff.HashTableFind( this.ChildrenByName, e.Name, null );
						if ( v != null )
						{
							if ( v.IsArray )
							{
								ArrayList	al = new ArrayList();
								// Each child element is one array item. For TestClassA(5), Zips
								// holds 0, 1, 4, 9, 16 as five Int32 elements.
								foreach ( XmlElement ee in e.ChildNodes )
								{
									Object result;
									if ( v.vArrayEntry.Complex )
										result = v.vArrayEntry.Deserialize( ee );
									else
										result = VarInfo.MIConvertValue( v.vArrayEntry.t, ee.InnerText );
									al.Add( result );
								}
								// The whole typed array is assigned in one call, so a property
								// such as Zips receives it through its setter.
								Array aResult = al.ToArray( v.vArrayEntry.t );
								VarInfo.MISetValue( v.mi, base_object, aResult );
							}
							else if ( !v.Complex )
							{
								v.SetStringVal( base_object, e.InnerText );
							}
							else
							{
								// A complex member is read recursively into a new object, which is
								// then assigned to the member.
								Object result = v.Deserialize( e );
								VarInfo.MISetValue( v.mi, base_object, result );
							}
						}
					}
				}
				return base_object;
			}

			public void Serialize( XmlTextWriter tw, string Name, Object basevar )
			{
				if ( Name == null )
					Name = this.Name;
				Object inst;
				string sVal = GetStringVal( this.mi, basevar, this.Attr, out inst );

				// A missing array or complex value is left out entirely, so the member keeps its
				// constructor default when read back.
				if ( inst == null && ( this.IsArray || this.Complex ) )
					return;

				if ( this.IsArray )
				{
					Array aVal = (Array)inst;
					tw.WriteStartElement( Name );
					for ( int i=0; i<aVal.Length; i++ )
					{
						// Entries pass a null name, so each one is named after its element type.
						this.vArrayEntry.Serialize( tw, null, aVal.GetValue(i) );
					}
					tw.WriteEndElement();
				}
				else if ( this.Attr )
				{
					tw.WriteAttributeString( Name, sVal );
				}
				else
				{
					tw.WriteStartElement( Name );
					foreach ( Var v in Children )
					{
						v.Serialize( tw, null, inst );
					}
					// Complex elements hold only their children; other elements also carry their
					// value as text.
					if ( sVal != null && !this.Complex )
					{
						tw.WriteString( sVal );
					}
					tw.WriteEndElement();
				}
			}
		}
	
		/// <summary>
		/// Because of Conditional, calls to Test are compiled only in DEBUG builds. The object is
		/// serialized, read back and serialized again, and both outputs are logged so they can be
		/// compared.
		/// </summary>
		[Conditional("DEBUG")]
		public static void Test()
		{
			try
			{
				TestClassA	a = new TestClassA(5);
				Type		t = a.GetType();
				XmlPersistence p = new XmlPersistence( t, new Type[] {
					typeof(TestClassAB),
				} );
				MemoryStream ms = new MemoryStream();

				p.Serialize( ms, a );
			
				ms.Position = 0;
				string test = Raw.Buf2String( ms.ToArray() );
				DebugMessages.WriteBlock("orig",test);
			
				ms.Position = 0;
				TestClassA	aa = (TestClassA)p.Deserialize( ms );

				ms = new MemoryStream();
				p.Serialize( ms, aa );

				ms.Position = 0;
				test = Raw.Buf2String( ms.ToArray() );
				DebugMessages.WriteBlock("replica",test);
			}
			catch ( Exception xx )
			{
				DebugMessages.WriteException( xx );
			}
		}
		
		[Serializable]
		private class TestClassA
		{
			public enum SaveLocation
			{
				Default,
				Prompt,
				Specified,
			}
		
			public	string			me;
			public	byte[]			buf;
			public	SaveLocation	saveLocation = SaveLocation.Default;

			[XmlAttribute]
			public	long			offsetLocalStart;

			[XmlIgnore]
			public	ArrayList		a = new ArrayList();

			public	int[]			Zips
			{
				get { return (int[])a.ToArray( typeof(int) ); }
				set { Stuff.ArrayListSet( ref a, value ); }
			}
			
			/// <summary>
			/// TestClassAB is passed as a nested type, so this member is written as an element with
			/// a message child.
			/// </summary>
			public	TestClassAB		ab = new TestClassAB();
			
			[XmlIgnore]
			public	ArrayList		aa = new ArrayList();

			public	TestClassAB[]	ABS
			{
				get { return (TestClassAB[])aa.ToArray( typeof(TestClassAB) ); }
				set { Stuff.ArrayListSet( ref aa, value ); }
			}
			
			public	TestClassA() {}
		
			public	TestClassA( int len )
			{
				me = "Hello World";
				buf = Raw.String2Buf("Sample Person");
				saveLocation = SaveLocation.Prompt;
				offsetLocalStart = 13;
				for ( int z=0; z<len; z++ )
					a.Add( z*z );
				aa.Add( new TestClassAB(1) );
				aa.Add( new TestClassAB(2) );
			}
		}
	
		[Serializable]
		private class TestClassAB
		{
			public string		message = "Hi Mom";
			
			public				TestClassAB() {}
			/// <summary>
			/// The message gets the number appended, e.g. "Hi Mom1", so the two array entries can
			/// be told apart in the output.
			/// </summary>
			public				TestClassAB( int x ) { this.message += x.ToString(); }
		}
	}
}
