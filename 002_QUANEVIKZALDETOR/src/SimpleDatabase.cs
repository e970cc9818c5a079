using System;
using System.Data;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// Super-simple database functions.
	/// </summary>
	class SimpleDatabase
	{
		/// <summary>
		/// Only the requested columns must exist with matching types; extra file columns are
		/// accepted.
		/// </summary>
		public static DataSet CreateOrLoad(string Filename, string Tablename, params DataColumn[] Cols)
		{
			DataSet ds = new DataSet();
			// A missing or unreadable file is not an error; it falls through to a new empty table.
			try
			{
				ds.ReadXml(Filename);
			}
			catch (Exception)
			{	}

			DataTable dt = ds.Tables[Tablename];
			if (null != dt)
			{
				// Check the table contents to see that it's what you expected
				bool matches = true;
				foreach (DataColumn dc in Cols)
				{
					DataColumn dctest = dt.Columns[dc.ColumnName];
					if (null == dctest || dctest.DataType != dc.DataType)
					{
						matches = false;
						break;
					}
				}
				if (matches)
				{
					return ds;
				}
			}

			// We're gonna overwrite ds & dt!!!!!!!!!
			ds = new DataSet();
			dt = new DataTable(Tablename);
			dt.Columns.AddRange(Cols);
			ds.Tables.Add(dt);
			return ds;
		}
	}
}
