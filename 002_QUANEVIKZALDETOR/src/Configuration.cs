/*
 * Builds a Windows Forms settings page from an XML layout string, and moves variable values
 * between that page, the live variables and an XML settings file. The constructor walks the layout
 * once and maps each varname attribute to a VarInfo, found through the optional switchboard or the
 * caller's object table. CreateForm(string) then renders the layout recursively into a scrolling
 * Panel. Submit copies control values back into those VarInfo objects. Save and Load write and
 * read a settings file, taking a shared mutex and encrypting variables marked crypto.
 */
using System;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using u = QUANEVIK.ZALDETOR.Forms.FormStuff;
using QUANEVIK.ZALDETOR.Forms;
using QUANEVIK.ZALDETOR.Crypto;
using QUANEVIK.ZALDETOR;

namespace QUANEVIK.ZALDETOR
{
  public class Configuration
  {
    /// <summary>
    /// Static switch shared by every instance; when true, form building, Submit and Load log each
    /// variable they touch.
    /// </summary>
    public static bool          DebugMode = false;

    /// <summary>
    /// Attribute names recognised on layout elements; the Save output and the Load input also use
    /// AttrVarName for each var element.
    /// </summary>
    public class XmlStrings
    {
      public const string AttrAssembly = "assembly";
      public const string AttrHidden = "hidden";
      public const string AttrAlwaysSave = "AlwaysSave";
      public const string AttrViewPermission = "viewpermission";
      public const string AttrToolTip = "tooltip";
      public const string AttrEnabled = "enabled";
      public const string AttrCrypto = "crypto";
      public const string AttrName = "name";
      public const string AttrVarName = "varname";
    }

    /// <summary>
    /// Returns null when the attribute is absent, so callers can tell a missing attribute from an
    /// empty one.
    /// </summary>
    public static string GetAttr(XmlNode n, string Attr)
    {
      XmlAttribute xAttr = n.Attributes[Attr];
      if (null != xAttr)
      {
        return xAttr.Value;
      }
      return null;
    }

    bool                      SaveOnSubmit;
    string                    FileName;
    /// <summary>
    /// Held by Save and Load so that writing and reading the settings file on one instance never
    /// overlap.
    /// </summary>
    DbgMutex                  m = new DbgMutex ();
    string                    XMLTree;
    /// <summary>
    /// Filled by FindAllVarInfo: maps each varname attribute in the layout to its VarInfo, and is
    /// the set of variables that Submit and Save iterate.
    /// </summary>
    Hashtable                 htNameVarInfoPairs = new Hashtable ();
    /// <summary>
    /// Caller-supplied table from an object name, the text before the dot in a varname, to the
    /// object whose member is read or written.
    /// </summary>
    Hashtable                 htNameVariablePairs;                                                          
    /// <summary>
    /// Custom controls created for the current form; Submit calls Save on each of them, and
    /// CreateForm(string) replaces the list for each new form.
    /// </summary>
    ArrayList                 ConfigPageControls = new ArrayList ();
    private readonly IMultivarSwitchboard switchboard;

    /// <summary>
    /// Re-parses XMLTree on every access, so each caller gets a separate document and edits to it
    /// never reach the stored layout.
    /// </summary>
    XmlDocument               Document
    {
      get
      {
        XmlDocument d = new XmlDocument ();
        d.LoadXml (XMLTree);
        return d;
      }
    }

    public byte[]             IV = null;
    public byte[]             Key = null;

    /// <summary>
    /// Builds a new CryptoInfo from the current Key and IV on each call, so changes to those fields
    /// take effect on the next Save or Load.
    /// </summary>
    public CryptoInfo         CreateCryptoInfo ()
    {
      CryptoInfo ci = new CryptoInfo (null, Key, IV);
      return ci;
    }

    public Configuration (string FileName, string XMLTree, Hashtable htNameVariablePairs, bool SaveOnSubmit) : this (FileName, XMLTree, htNameVariablePairs, SaveOnSubmit, null)
    {
    }

    /// <summary>
    /// The switchboard is initialised before FindAllVarInfo runs, because that walk asks it whether
    /// it owns each varname.
    /// </summary>
    public Configuration (string FileName, string XMLTree, Hashtable htNameVariablePairs,
                          bool SaveOnSubmit, IMultivarSwitchboard switchboard)
    {
      this.switchboard = switchboard;
      if (switchboard != null)
      {
        switchboard.Init(htNameVariablePairs);
      }
      this.FileName = FileName;
      this.XMLTree = XMLTree;
      this.htNameVariablePairs = htNameVariablePairs;
      this.SaveOnSubmit = SaveOnSubmit;
      this.FindAllVarInfo();
    }

    private void FindAllVarInfo()
    {
      XmlDocument d = this.Document;
      this.FindAllVarInfo(d.DocumentElement);
    }
    /// <summary>
    /// Recursive walk over every node, not only var elements, so any element that carries a varname
    /// gets a VarInfo. The switchboard takes priority, and the object table or assembly lookup is
    /// the fallback. An exception in one child subtree is logged and its siblings are still
    /// visited.
    /// </summary>
    private void FindAllVarInfo(XmlNode el)
    {
      string varname = GetAttr(el, XmlStrings.AttrVarName);
      if (varname != null)
      {
        VarInfo vi = null;
        if (switchboard != null && switchboard.Contains(varname))
        {
          vi = VarInfo.Create(varname, switchboard);
        }
        if (vi == null)
        {
          string assemblyname = GetAttr(el, XmlStrings.AttrAssembly);
          vi = this.VarInfoFromProperName(varname, assemblyname);
        }
        if (vi!=null)
        {
          // Only the exact lowercase text "true" turns these flags on; any other value, or no
          // attribute, leaves them off.
          vi.Crypto = (GetAttr (el, XmlStrings.AttrCrypto) == "true");
          vi.AlwaysSave = (GetAttr (el, XmlStrings.AttrAlwaysSave) == "true");
          Stuff.HashTableAdd (htNameVarInfoPairs, varname, vi);
        }
        else { DebugMessages.WriteLine(string.Format("Created (NOT) VarInfo for variable {0}", varname)); }
      }
      if (el.HasChildNodes)
      {
        foreach (XmlNode cn in el.ChildNodes)
        {
          try
          {
            FindAllVarInfo (cn);
          }
          catch (Exception e)
          {
            DebugMessages.WriteException (e);
          }
        }
      }
    }

    /// <summary>
    /// Keeps the text after the last dot and converts it from camel case; for "server.MaxCount" the
    /// input to the conversion is "MaxCount", and a name with no dot is converted whole.
    /// </summary>
    public static string NameFromVarName (string varname)
    {
      string s = varname;
      int     n = s.LastIndexOf ('.');
      if (n >= 0)
      {
        s = s.Substring (n + 1);
      }
      return Stuff.SpacedStringFromCamelString (s);
    }

    /// <summary>
    /// XML comments are skipped here; any other non-element node reaches CreateForm, whose switch
    /// ignores unknown names.
    /// </summary>
    protected virtual void CreateFormFromChildren (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      if (el.HasChildNodes)
      {
        foreach (XmlNode cn in el.ChildNodes)
        {
          if (!(cn is XmlComment))
          {
            this.CreateForm (htViewPermissions, cn, cParent, x, ref y);
          }
        }
      }
    }
    /// <summary>
    /// The name attribute wins; otherwise the label is derived from the varname, and it is the
    /// empty string when neither is present.
    /// </summary>
    private string GetName (XmlNode el, string varname)
    {
      string name = GetAttr (el, XmlStrings.AttrName);
      if (name == null)
      {
        name = varname == null ? "" : NameFromVarName (varname);
      }
      return name;
    }

    /// <summary>
    /// The type attribute names a class built with a parameterless constructor. If it implements
    /// IConfigPageControl it loads its own display now and saves itself during Submit. The control
    /// takes the current row, y moves past its height plus the vertical gap, and child elements
    /// follow indented by HorizSpace.
    /// </summary>
    protected virtual void CreateCustomControl (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      string typename = GetAttr(el, "type");
      Control c = (Control) Invoke.Constructor (typename, new object[0]);
      if (c is IConfigPageControl)
      {
        IConfigPageControl icpc = (IConfigPageControl) c;
        ConfigPageControls.Add (icpc);
        icpc.LoadVisual ();
      }
      c.Location = new Point (x, y);
      y += c.Height + FormStuff.VertSpace;
      cParent.Controls.Add (c);
      CreateFormFromChildren (htViewPermissions, el, cParent, x + FormStuff.HorizSpace, ref y);
    }
    protected virtual void CreateFormHeading (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      string varname = GetAttr (el, XmlStrings.AttrVarName);
      string name = GetName  (el, varname);
      // A var element whose variable is not found is drawn through this method, so its label gets
      // a suffix; a var labelled "Port" shows as "Port (var)".
      if (el.Name != "heading")
      {
        name = name + " (" + el.Name + ")";
      }
      FormStuff.CreateHeading (cParent, name, x, ref y);
      CreateFormFromChildren (htViewPermissions, el, cParent, x + FormStuff.HorizSpace, ref y);
    }
    /// <summary>
    /// Children are laid out in the group box's own coordinates, starting at GroupBox.yStart. The
    /// box height becomes the final child y, and the parent's y advances by that height plus
    /// HeightMin.
    /// </summary>
    protected virtual void CreateFormGroupBox (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      string          name = GetName (el, null);
      GroupBox        gb = new GroupBox ();
      gb.FlatStyle = FlatStyle.System;
      gb.Text = name;
      gb.Location = new Point (x, y);
      cParent.Controls.Add (gb);
      int             newy = u.GroupBox.yStart;
      this.CreateFormFromChildren (htViewPermissions, el, gb, u.GroupBox.xStart, ref newy);
      gb.Size = new Size (u.GroupBox.Width, newy);
      y += newy + u.GroupBox.HeightMin;
    }
    /// <summary>
    /// When the user switches tabs, the page is scrolled back to its first control.
    /// </summary>
    void TabPageChanged (Object sender, EventArgs e)
    {
      TabControl    c = (TabControl) sender;
      if (c.TabPages.Count > 0)
      {
        TabPage       p = c.SelectedTab;
        if (p.Controls.Count > 0)
        {
          p.ScrollControlIntoView (p.Controls[0]);
        }
      }
    }

    /// <summary>
    /// The tab control fills its parent, and each tabpage child resets its own layout origin, so
    /// the x and y passed here do not position the pages.
    /// </summary>
    protected virtual void CreateFormTabControl (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      TabControl      c = new TabControl ();
      c.SelectedIndexChanged += new EventHandler (TabPageChanged);
      c.Dock = DockStyle.Fill;
      cParent.Controls.Add (c);
      this.CreateFormFromChildren (htViewPermissions, el, c, x, ref y);
    }

    protected virtual void CreateFormTabPage (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      string          name = GetName (el, null);
      TabPage2        t = new TabPage2 (name);
      t.AutoScroll = true;
      cParent.Controls.Add (t);
      // Every page starts at the form origin. Because y is passed by reference, this also resets
      // the caller's y, which ends at the bottom of this page's content.
      x = FormStuff.xStart;
      y = FormStuff.yStart;
      this.CreateFormFromChildren (htViewPermissions, el, t, x, ref y);
    }
    protected virtual void CreateFormVar (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      string        varname = GetAttr (el, XmlStrings.AttrVarName);
      string        tooltip = GetAttr (el, XmlStrings.AttrToolTip);
      string				viewpermission = GetAttr (el, XmlStrings.AttrViewPermission);
      string        name = GetName (el, varname);
      VarInfo       vi = (VarInfo) Stuff.HashTableFind (htNameVarInfoPairs, varname, null);
      Control				control = null;
      // A varname with no VarInfo is still shown, as a heading, and its children are still laid
      // out under it.
      if (vi==null)
      {
        DebugMessages.WriteLine (string.Format ("Could not find variable {0}", varname));
        this.CreateFormHeading (htViewPermissions, el, cParent, x, ref y);
      }
      else
      {
        string      hidden = GetAttr (el, XmlStrings.AttrHidden);
        // hidden="true", in any letter case, drops the variable together with all its child
        // elements.
        if (hidden != null && hidden.ToLower() == "true")
        {
          return;
        }
        bool       enabled = true;
        hidden = GetAttr (el, XmlStrings.AttrEnabled);
        if (hidden != null && hidden.ToLower() == "false")
        {
          enabled = false;
        }

				object		val = vi.Val;
        Type		vtype = vi.VarType ();
				// For enum types the editor receives the names of the values as strings; for other
				// types it receives null.
				ICollection enumvalues = null;
        if (vtype.IsEnum)
        {
          ArrayList a = new ArrayList();
          foreach (object v in Enum.GetValues (vtype))
          {
            a.Add (Convert.ToString(v));
          }
          enumvalues = a;
        }
				// The control is disabled when the layout says enabled="false" or when the
				// variable cannot be written. Submit skips disabled controls, so such values are
				// never written back.
				control = FormStuff.CreateWhatever (cParent,
					vi.FullName, name, vtype, enumvalues, val, (!vi.CanWrite ? false : enabled), x, ref y);

				cParent.Controls.Add (control);
        if (DebugMode)
        {
          DebugMessages.WriteLine (string.Format ("Created form control for variable {0}", vi.FullName));
        }
        CreateFormFromChildren (htViewPermissions, el, cParent, x + FormStuff.HorizSpace, ref y);
      }
    }
    protected virtual void CreateForm (Hashtable htViewPermissions, XmlNode el, Control cParent, int x, ref int y)
    {
      // An element with a viewpermission attribute, and its whole subtree, is rendered only when
      // that permission is in the caller's set; elements without the attribute are always
      // rendered.
      string viewpermission = GetAttr(el, XmlStrings.AttrViewPermission);
      if (viewpermission != null)
      {
        if (!htViewPermissions.ContainsKey(viewpermission))
        {
          return;
        }
      }
      // Dispatch on element name. Unknown names are ignored, and so are all of their children.
      switch (el.Name)
      {
        case "var":
          this.CreateFormVar (htViewPermissions, el, cParent, x, ref y);
          break;
        case "tabcontrol":
          this.CreateFormTabControl (htViewPermissions, el, cParent, x, ref y);
          break;
        case "tabpage":
          this.CreateFormTabPage (htViewPermissions, el, cParent, x, ref y);
          break;
        case "groupbox":
          this.CreateFormGroupBox (htViewPermissions, el, cParent, x, ref y);
          break;
        case "heading":
          this.CreateFormHeading (htViewPermissions, el, cParent, x, ref y);
          break;
				case "customcontrol":
					this.CreateCustomControl (htViewPermissions, el, cParent, x, ref y);
					break;
        default:
          break;
      }
    }
    /// <summary>
    /// ViewPermissions is a semicolon-separated list; "admin;user" grants the keys "admin" and
    /// "user". Errors while building are logged, and the panel built so far is still returned.
    /// </summary>
    public virtual Control CreateForm (string ViewPermissions)
    {
      Hashtable              htViewPermissions = Stuff.HashtableFromIList (ViewPermissions.Split (new char[] { ';' }, 1000));
      Panel                  p = null;
      ConfigPageControls = new ArrayList ();
      try
      {
        p = new Panel ();
        int                 x = FormStuff.xStart;
        int                 y = FormStuff.yStart;
        p.AutoScroll = true;
        this.CreateForm (htViewPermissions, Document.DocumentElement, p, x, ref y);
      }
      catch (Exception e)
      {
        DebugMessages.WriteException (e);
      }
      return p;
    }

    /// <summary>
    /// Splits propname at a dot into an object name and a member name. If the object name is not in
    /// the caller's table, the VarInfo is created from the full name and assembly. If it is in the
    /// table, the VarInfo wraps that object's member. Null is returned when neither route yields
    /// one.
    /// </summary>
    VarInfo                   VarInfoFromProperName (string propname, string assemblyname)
    {
      if (propname == null)
      {
        return null;
      }
      VarInfo                   ret = null;
      string                    varname;
      string                    membername;
      Stuff.StringSides (propname, ".", true, out varname, out membername);
      object                    v = Stuff.HashTableFind (htNameVariablePairs, varname, (object) null);
      if (v == null)
      {
        ret = VarInfo.Create (propname, assemblyname);
      }
      if (ret == null)
      {
        if (v == null)
        {
          DebugMessages.WriteLine (string.Format ("Could not {0} in htNameVariablePairs for {1}", varname, propname));
        }
        else
        {
          ret = VarInfo.Create (propname, v, membername);
        }
      }
      return ret;
    }
		/// <summary>
		/// Flattens the whole control tree into one table keyed by control Name, so Submit can find
		/// nested controls by name.
		/// </summary>
		protected Hashtable CollectControls (Control c, Hashtable ht)
		{
			if (ht==null)
			{
				ht = new Hashtable ();
			}
			foreach (Control cc in c.Controls)
			{
				Stuff.HashTableAdd (ht, cc.Name, cc);
				CollectControls (cc, ht);
			}
			return ht;
		}
    /// <summary>
    /// Custom controls save first; then each known variable is looked up by its full name among all
    /// nested controls. Booleans are read from a CheckBox and everything else from the control's
    /// Text. A failure on one variable is logged and the rest continue. The method returns true in
    /// every case.
    /// </summary>
    public bool               Submit (Control cParent)
    {
			Hashtable ht = CollectControls (cParent, null);
      foreach (IConfigPageControl icpc in ConfigPageControls)
      {
        icpc.Save ();
      }
			foreach (VarInfo vi in htNameVarInfoPairs.Values)
			{
				Control c = (Control) Stuff.HashTableFind (ht, vi.FullName, (object) null);
				if (c!=null && c.Enabled)
				{
          object val = null;
					try
					{
					  if (typeof(bool) == vi.VarType() )
					  {
						  val = ((CheckBox) c).Checked;
					  }
					  else
					  {
						  val = c.Text;
					  }
            if (DebugMode)
            {
              DebugMessages.WriteLine(string.Format("Submitting variable name:[{0}] newval:[{1}] oldval:[{2}]", vi.FullName, val, vi.Val));
            }
						vi.Val = val;
					}
					catch (Exception e)
					{
						DebugMessages.WriteException (e);
					}
				}
        else
        {
          if (DebugMode)
          {
            DebugMessages.WriteLine(string.Format("Could not find control for variable {0}", vi.FullName));
          }
        }
      }
      // With SaveOnSubmit set, the values are written straight to the file given to the
      // constructor.
      if (SaveOnSubmit)
      {
        Save (null);
      }
      return true;
    }

    /// <summary>
    /// Writes a settings root with one var element per variable whose ShouldSave is set. A null
    /// FileName means the constructor's file. Crypto variables are encrypted with the current Key
    /// and IV and stored as Base64 text.
    /// </summary>
    public void               Save (string FileName)
    {
      m.WaitOne ();
      if (FileName == null)
      {
        FileName = this.FileName;
      }
      XmlTextWriter         x = null;
      try
      {
        // Passing null as the encoding leaves the choice to XmlTextWriter.
        x = new XmlTextWriter (FileName, null);
        x.Formatting = Formatting.Indented;
        x.WriteStartDocument ();
        x.WriteStartElement ("settings");
        foreach (VarInfo vi in htNameVarInfoPairs.Values)
        {
          if (vi.ShouldSave)
          {
            try
            {
              x.WriteStartElement("var");
              x.WriteAttributeString(XmlStrings.AttrVarName, vi.FullName);
              string s = vi.ValAsString();
              if (vi.Crypto)
              {
                byte[]        buf = DataEnvelope.Encrypt (CreateCryptoInfo(), new BufferOffset (Raw.String2Buf (s)), 8);
                s = Base64.Encode (buf);
              }
              x.WriteString (s);
              x.WriteEndElement ();
            }
            catch (Exception e)
            {
              DebugMessages.WriteException (e);
            }
          }
        }
        x.WriteEndElement ();
        x.WriteEndDocument ();
      }
      catch (Exception e)
      {
        DebugMessages.WriteException (e);
      }
      // The writer is closed after the try block, so a file that was opened is closed even when
      // writing failed.
      if (x!=null)
      {
        x.Close ();
        x = null;
      }
      m.ReleaseMutex ();
    }

    /// <summary>
    /// A missing file returns without changes. Only var children of a settings root are read. Each
    /// entry is applied to the VarInfo with the same varname, and an error on one entry is logged
    /// while the rest still load.
    /// </summary>
    public void               Load (string FileName)
    {
      if (FileName == null)
      {
        FileName = this.FileName;
      }
      if (!System.IO.File.Exists (FileName))
        return;
      XmlDocument           d = new XmlDocument ();
      m.WaitOne ();
      try
      {
        d.LoadXml (Stuff.GetFileAsText (FileName));
        VarInfo vi;
        XmlNode root = d.DocumentElement;
        if ("settings" == root.Name)
        {
          foreach (XmlNode cn in root.ChildNodes)
          {
            try
            {
              if ("var" == cn.Name)
              {
                string varname = GetAttr (cn, XmlStrings.AttrVarName);
                string val = cn.InnerText;
                vi = (VarInfo) Stuff.HashTableFind (this.htNameVarInfoPairs, varname, (object) null);
                // Empty text is not decrypted, so an empty stored value of a crypto variable
                // passes through as an empty string.
                if (vi.Crypto && val!="")
                {
                  byte[]          buf = Base64.Decode (val);
                  buf = DataEnvelope.Decrypt (CreateCryptoInfo(), buf);
                  val = Raw.Buf2String (buf);
                }
                if (DebugMode)
                {
                  DebugMessages.WriteLine(string.Format("Loading variable {0}={1}", varname, val));
                }
                if (vi!=null)
                {
                  // The target type is taken from the variable's type: byte arrays are
                  // read back from a hex string, all other values are assigned as text.
                  if (typeof(byte[]) == vi.VarType())
                  {
                    vi.Val = val == null ? null : Raw.HexString2Buf (val);
                  }
                  else
                  {
                    vi.Val = val;
                  }
                }
              }
            }
            catch (Exception e)
            {
              DebugMessages.WriteException (e);
            }
          }
        }
      }
      catch (Exception e)
      {
        DebugMessages.WriteException (e);
      }
      finally
      {
        // Released in finally, so a parse failure does not leave the mutex held for later Save or
        // Load calls.
        m.ReleaseMutex ();
      }
    }
  }
}
