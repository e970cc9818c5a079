/*
 * Declares contracts used across the program: a small trace sink, a store of named variables read
 * and written by name with their types, configuration pages that save and reload their visuals,
 * objects whose fields are read and set by name, and a list of such objects that raises an event
 * when it changes. Enumerations give named two- and three-state settings.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Web.Services.Protocols;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
	#region interfaces
	public interface ITraceMini
	{
		void WriteBlock(string title, string s);
		void WriteLine(string s);
		void WriteException(Exception ex);
		void WriteException(Exception ex, string msg);
	}

	/// <summary>
	/// Each variable is addressed by name, so callers can test Contains and CanWrite before
	/// SetValue.
	/// </summary>
	public interface IMultivarSwitchboard
	{
		void Init(Hashtable htNameVariablePairs);
		bool Contains(string Name);
		bool CanWrite(string Name);
		void SetValue(string Name, object val);
		object GetValue(string Name);
		Type GetType(string Name);
	}

	public interface IConfigPageControl
	{
		void Save();
		void LoadVisual();
	}


	public interface IFieldApplicator
	{
		/// <summary>
		/// The bool result says whether a value was obtained; the value itself comes back through
		/// Val.
		/// </summary>
		bool FieldGet(string FieldName, out object Val);
		void FieldSet(string FieldName, object Val);
		string[] FieldNames { get; }
	}

	public interface IFieldApplicatorListGetter
	{
		event EventHandler ItemsChanged;
		IFieldApplicator[] Items { get; }
	}
	#endregion

	#region Standard Nulls
	public enum AlwaysNeverAutomatic
	{
		Never,
		Always,
		Automatic,
	}
	public enum AlwaysNever
	{
		Never,
		Always,
	}
	public enum AutomaticManual
	{
		Automatic,
		Manual,
	}
	/// <summary>
	/// Invalid is first so a default-initialised value reads as neither true nor false. The
	/// other names are the words the callers use for the same three states.
	/// </summary>
	public enum Ternary
	{
		Invalid,
		True,
		False,
		Valid = True,
		Yes = True,
		No = False,
		Maybe = Invalid,
		Probably = Invalid,
		Indifferent = Invalid,
		NA = Invalid,
	}
	#endregion
}
