/*
 * Holds a user name and password pair that sorts and displays by user name.
 */
using System;
using System.Windows.Forms;

namespace QUANEVIK.ZALDETOR
{
	/// <summary>
	/// A username password pair.
	/// </summary>
	public class UsernamePassword : IComparable
	{
		public string Username;
		public string Password;
		public override string ToString()
		{
			return this.Username;
		}
		public int CompareTo(object o)
		{
			// o.ToString() gives another pair's user name; a null o is passed to Stuff.Compare as
			// null.
			return QUANEVIK.ZALDETOR.Stuff.Compare(ToString(), (null == o) ? o : o.ToString());
		}
		public UsernamePassword()
		{
		}
		public UsernamePassword(string Username, string Password)
		{
			this.Username	= Username;
			this.Password	= Password;
		}
	}

}
