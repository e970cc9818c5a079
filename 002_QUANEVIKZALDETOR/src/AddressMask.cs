/*
 * Matches IPv4 addresses against a list of address/wildcard-mask pairs and reports the base
 * address of the entry a given address falls under. Each Item clears the wildcard bits of the
 * tested address and compares the result with its base address. IsHit walks Masks in order and
 * returns the first hit, so earlier entries win where ranges overlap. Items come either from code
 * or from CSV rows of address and mask.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;

namespace QUANEVIK.ZALDETOR
{
	public class AddressMask
	{
		public ArrayList Masks = new ArrayList();

		public AddressMask()
		{
		}

		/// <summary>
		/// Returns the base address of the first matching item, or null when Masks is empty or
		/// nothing matches.
		/// </summary>
		public IPAddress IsHit(long l)
		{
			foreach (Item item in Masks)
			{
				if (item.Test(l))
				{
					return item.addr;
				}
			}
			return null;
		}

		public IPAddress IsHit(IPAddress i)
		{
			return IsHit(i.Address);
		}

		[Conditional("DEBUG")]
		public static void Test()
		{
			AddressMask addressMask = new AddressMask();
			addressMask.Masks.AddRange((ICollection)NonRouteable);
		}

		public static IList NonRouteable = new Item[]
		{
			new Item("10.0.0.0", "0.255.255.255"),
			new Item("127.0.0.0", "0.255.255.255"),
			new Item("192.168.0.0", "0.0.255.255"),
			new Item("0.0.0.0"),
			new Item("255.255.255.255")
		};

		public class Item
		{
			protected readonly string AddrString;
			public readonly IPAddress addr;
			public readonly IPAddress mask;

			public Item(string addr) : this(addr, "0.0.0.0")
			{
			}

			public Item(IPAddress addr) : this(addr, Stuff.Ks.addrZero)
			{
			}

			public Item(string addr, string mask) : this(IPAddress.Parse(addr), IPAddress.Parse(mask))
			{
			}

			public Item(IPAddress addr, IPAddress mask)
			{
				this.addr = addr;
				this.mask = mask;
				AddrString = addr.ToString();
			}

			public bool Test(IPAddress test)
			{
				return Test(test.Address);
			}

			public bool Test(long test)
			{
				return addr.Address == (test & ~mask.Address);
			}

			public static ICollection Load(string csv)
			{
				ArrayList items = new ArrayList();
				IList rows = CSV.ParseText(csv);
				foreach (IList row in rows)
				{
					// Rows with fewer than two columns are skipped, and rows whose address or mask
					// fails to parse are dropped silently.
					if (row.Count > 1)
					{
						try
						{
							Item item = new Item((string)row[0], (string)row[1]);
							items.Add(item);
						}
						catch (Exception)
						{
						}
					}
				}
				return items;
			}
		}
	}
}
