/*
 * Builds Windows Forms input controls from an XML schema. The public CreateForm entry points walk
 * the schema's top-level elements, and each element is dispatched by how its type is given. A
 * complex type becomes a heading, then controls for its attributes, then a recursive pass over
 * each child in its sequence. A restricted simple type becomes one control with its enumeration
 * values as options. Anything else becomes one control chosen by its XSD type name. The y
 * coordinate passes by reference through every call so controls stack downward, and each control's
 * Tag keeps its Field.
 */
#region Namespace Inclusions
using System;
using System.Collections;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;

using QUANEVIK.ZALDETOR;
using QUANEVIK.ZALDETOR.Forms;
#endregion

namespace QUANEVIK.ZALDETOR.Forms
{
	public class XmlSchemaForm
	{
		public class XmlSchemaFormException : Exception
		{
			public XmlSchemaFormException(string Message) : base(Message) 
			{
			}
		}

		/// <summary>
		/// Describes one generated input: qualified name, an ID built from element and attribute
		/// names, title, the XSD type name that selects the control, and whether it came from an
		/// attribute. Type is writable because a restriction replaces it with its base type.
		/// </summary>
		public class Field
		{
			public readonly XmlQualifiedName qn;
			public readonly string Title;
			public readonly string ID;
			public string Type;
			public readonly bool IsAttribute;
			public Field(XmlQualifiedName qn, string ID, string Title, string Type, bool IsAttribute)
			{
				this.ID = ID;
				this.qn = qn;
				this.Title = Title;
				this.Type = Type;
				this.IsAttribute = IsAttribute;
			}
		}

		protected XmlSchema xs;	// Schema used to create the form
		/// <summary>
		/// When set, this delegate replaces FormStuff.CreateWhatever for every value control; group
		/// boxes for a null type never go through it.
		/// </summary>
		public FormStuff.DCreateWhatever dCreateWhatever = null;

		public XmlSchemaForm(XmlSchema xs)
		{
			this.xs = xs;
		}

		/// <summary>
		/// Sends control creation to the delegate if one is set and to FormStuff otherwise; y is
		/// passed by reference so the creator can move the layout position on.
		/// </summary>
		Control CreateWhatever(Control cParent, 
			string ID, string name, Type t, object options, object val, bool Enabled, 
			int x, ref int y)
		{
			if (dCreateWhatever==null)
				return FormStuff.CreateWhatever(cParent, 
					ID, name, t, options, val, Enabled, 
					x, ref y);

			return dCreateWhatever(cParent, 
				ID, name, t, options, val, Enabled, 
				x, ref y);
		}

		#region CreateForm
		/// <summary>
		/// Create a form based on the passed in XmlSchemaElement
		/// </summary>
		/// <param name="el">Element to map</param>
		/// <param name="cParent">Control to add to (GroupBox or Panel)</param>
		protected virtual void CreateForm(XmlSchemaElement el, XmlSchemaComplexType t, Control cParent,
			int x, ref int y)
		{
			// A heading is created only when there is a parent to hold it; the attributes and
			// children are still walked.
			if (cParent!=null)
				FormStuff.CreateHeading(cParent, el.Name, x, ref y);

			Field f = new Field(el.QualifiedName, el.Name, el.Name, null, false);

			// Attributes and children are indented 20 units past the heading. x is a value
			// parameter, so the caller's indent is unchanged.
			x += 20;

			// Process attributes of this element
			foreach (XmlSchemaObject ao in t.Attributes)
			{
				XmlSchemaAttribute a = ao as XmlSchemaAttribute;
				// An attribute with a RefName only points at a global declaration, which is looked
				// up among the schema's attributes; a null result is skipped.
				if (a != null && !a.RefName.IsEmpty)	// declared by reference
					a = (XmlSchemaAttribute) xs.Attributes[a.RefName];
				if (a == null) continue;
				// Example: attribute lang on element doc gives ID "doc.lang", title "lang" and the
				// attribute's type name, such as "string".
				f = new Field(a.QualifiedName, el.Name + "." + a.Name, a.Name, a.SchemaTypeName.Name, true);
				// An attribute that declares its simple type inline must have its
				// restriction read for the base type and enumeration values.
				if (a.SchemaType != null)	// inline SimpleType
					CreateControl(a.SchemaType, f, cParent, null, x, ref y);
				else
					CreateControl(f, cParent, null, x, ref y);
			}

			// Only a sequence of child elements is laid out. A group reference, choice or all ends
			// this element after its attributes have already been created.
			XmlSchemaParticle p = t.Particle;
			if (p!=null)
			{
				// Unsupported - skip
				if (p is XmlSchemaGroupRef) return;
				if (p is XmlSchemaChoice) return;
				if (p is XmlSchemaAll) return;

				if (p is XmlSchemaSequence)		// child elements
				{
					XmlSchemaSequence seq = (XmlSchemaSequence) p;
					foreach (XmlSchemaObject so in seq.Items)
					{
						XmlSchemaElement child = so as XmlSchemaElement;
						if (child == null) continue;
						// Each child goes back through the element dispatcher, so it may become a
						// nested section or a single control.
						CreateForm(child, cParent, x, ref y);
					}
				}
			}
		}

		protected virtual void CreateControl(XmlSchemaSimpleType t, 
			Field f, Control cParent, object options, int x, ref int y)
		{
			// Only restriction content produces a control; list or union simple types produce
			// nothing. The field takes the restriction's base type name, and enumeration values
			// are collected in order as the options; other facets such as length or pattern are
			// ignored.
			XmlSchemaSimpleTypeContent stc = t.Content;
			if (stc!=null && stc is XmlSchemaSimpleTypeRestriction)
			{
				ArrayList al = new ArrayList();
				XmlSchemaSimpleTypeRestriction r = (XmlSchemaSimpleTypeRestriction) stc;
				f.Type = r.BaseTypeName.Name;
				foreach (XmlSchemaFacet facet in r.Facets)
				{
					if (facet is XmlSchemaEnumerationFacet)
					{
						XmlSchemaEnumerationFacet e = (XmlSchemaEnumerationFacet) facet;
						al.Add(e.Value);
					}
				}
				CreateControl(f, cParent, al, x, ref y);
			}
		}

		/// <summary>
		/// Picks the control from f.Type. string, boolean and dateTime map to matching CLR types,
		/// and a null type means a container, which gets a group box. Every other name, such as
		/// "decimal" or a custom type name, is treated as int. Value controls all start enabled
		/// with an empty string value.
		/// </summary>
		protected virtual Control CreateControl(Field f, 
			Control cParent, object options, int x, ref int y)
		{
			Control c = null;
			string id = f.ID;
			switch (f.Type)
			{
				case "string":
					c = CreateWhatever(cParent, id, f.Title, typeof(string), options, 
						"", true, 
						x, ref y);
					break;
				case "boolean":
					c = CreateWhatever(cParent, id, f.Title, typeof(bool), options, 
						"", true, 
						x, ref y);
					break;
				case "dateTime":
					c = CreateWhatever(cParent, id, f.Title, typeof(DateTime), options, 
						"", true, 
						x, ref y);
					break;
				case null:
					c = FormStuff.CreateGroupBox(cParent, id, f.Title, x, ref y);
					break;
				default:
					c = CreateWhatever(cParent, id, f.Title, typeof(int), options, 
						"", true, 
						x, ref y);
					break;
			}
			// Tag links the control back to its Field, so the schema name and the attribute flag
			// can be read back from the control.
			if (c!=null)
				c.Tag = f;
			return c;
		}

		/// <summary>
		/// Dispatches an element by how its type is given: inline complex, inline simple, a named
		/// complex type in this schema, or otherwise a plain named type.
		/// </summary>
		protected void CreateForm(XmlSchemaElement el, Control cParent,
			int x, ref int y)
		{
			DebugMessages.WriteLine(string.Format("Found {0} type {1}", 
				el.Name, el.SchemaType));
			if (el.SchemaType is XmlSchemaComplexType)
			{
				CreateForm(el, 
					(XmlSchemaComplexType) el.SchemaType, 
					cParent, x, ref y);
				return;
			}
			if (el.SchemaType is XmlSchemaSimpleType)
			{
				Field sf = new Field(el.QualifiedName, el.Name, el.Name, el.SchemaTypeName.Name, false);
				CreateControl((XmlSchemaSimpleType) el.SchemaType, sf, cParent, null, x, ref y);
				return;
			}
			// A named type is looked up by local name only, among this schema object's top-level
			// items; the namespace is not compared.
			XmlSchemaComplexType ct = FindComplexType(el.SchemaTypeName);
			if (ct != null)
			{
				// A type that contains itself is expanded only once, so recursion ends.
				if (alExpanding.Contains(ct)) return;
				// The type is removed in finally, so sibling elements of the same type still
				// expand and an exception does not leave the type marked.
				alExpanding.Add(ct);
				try { CreateForm(el, ct, cParent, x, ref y); }
				finally { alExpanding.Remove(ct); }
				return;
			}
			// Else, just a regular control?
			Field f = new Field(el.QualifiedName, el.Name, el.Name, el.SchemaTypeName.Name, false);
			// An element with no type name has an empty SchemaTypeName.Name, which is not null, so
			// it falls to the default case and gets an int control.
			CreateControl(f, cParent, null, x, ref y);
		}

		/// <summary>
		/// Holds the complex types on the current expansion path, shared by every call on this
		/// instance.
		/// </summary>
		private ArrayList alExpanding = new ArrayList();	// named complex types being expanded
		private XmlSchemaComplexType FindComplexType(XmlQualifiedName qn)
		{
			if (qn == null || qn.IsEmpty) return null;
			foreach (object o in xs.Items)
			{
				XmlSchemaComplexType ct = o as XmlSchemaComplexType;
				if (ct != null && ct.Name == qn.Name) return ct;
			}
			return null;
		}

		protected void CreateForm(XmlSchemaObjectCollection col, Control cParent,
			int x, ref int y)
		{
			foreach (object o in col)
			{
				// Other top-level items (types, attribute and group declarations, annotations)
				// are used only through the elements that refer to them.
				if (o is XmlSchemaElement)
					CreateForm((XmlSchemaElement)o, cParent, x, ref y);
			}
		}

		/// <summary>
		/// Layout is suspended while controls are added and resumed with a forced layout
		/// afterwards. Exceptions are written to the debug trace and not rethrown, so the controls
		/// created before the failure stay in place.
		/// </summary>
		public void CreateForm(Control cParent, int x, ref int y)
		{
			try
			{
				if (cParent!=null)
					cParent.SuspendLayout();

				CreateForm(xs.Items, cParent, x, ref y);

				if (cParent!=null)
					cParent.ResumeLayout(true);
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
		}

		/// <summary>
		/// Builds into a new auto-scrolling panel from FormStuff's start coordinates and returns
		/// the panel, partly filled if building failed.
		/// </summary>
		public Control CreateForm()
		{
			Control c = null;
			try
			{
				c = new Panel();
				int x = FormStuff.xStart;
				int y = FormStuff.yStart;
				((Panel)c).AutoScroll = true;
				CreateForm(c, x, ref y);
			}
			catch(Exception ex)
			{
				DebugMessages.WriteException(ex);
			}
			return c;
		}
		#endregion
	}
}
