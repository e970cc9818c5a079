using System.Collections;
using QUANEVIK.Servent;
using QUANEVIK.Servent.Extensions;
using Xunit;

namespace QUANEVIK.Tests
{
	public class ServentTests
	{
		[Fact]
		public void QueryExtensionsSurviveTheWireWithCompressedGgep()
		{
			ExtensionDataQueryStuff edqs = new ExtensionDataQueryStuff();
			edqs.Min = 1000;
			edqs.Max = 5000;
			edqs.MimeExpressions = new string('a', 300) + "|audio/.*";
			ArrayList extensions = new ArrayList();
			// A legacy extension beside a GGEP one checks that both are parsed out of the same
			// query.
			extensions.Add(ExtensionLegacy.Create(Query.Vs.urnFilterDefaultOut));
			IExtension ggep = ExtensionGGEP.Create(edqs, "Query");
			extensions.Add(ggep);
			// The long expression compresses, so the raw GGEP data is shorter than the plain data.
			Assert.True(ggep.TotalLength < edqs.GetRawData().size);

			// The query is built, turned into raw bytes and parsed back, so the extensions go
			// through the wire encoding in both directions.
			Query q = new Query(new Query(0, "some words", extensions).GetRawData());

			Assert.Equal("some words", q.Criteria);
			ExtensionDataQueryStuff back = (ExtensionDataQueryStuff)ExtensionBase.FindData(q.Extensions, ExtensionID.Vs.Swapper.QueryStuff);
			Assert.Equal(1000, back.Min);
			Assert.Equal(5000, back.Max);
			Assert.Equal(edqs.MimeExpressions, back.MimeExpressions);
			Assert.NotNull(ExtensionBase.Find(q.Extensions, ExtensionID.Vs.Bitzi.URN));
		}

		[Fact]
		public void QuerySizeFilterKeepsMaximumsAbove2GbOnTheWire()
		{
			// A requery for a 3 GB download, and a type-only filter with no maximum.
			ExtensionDataQueryStuff exact = new ExtensionDataQueryStuff();
			// 3,000,000,000 is above int.MaxValue (2,147,483,647), so a 32-bit size field would
			// lose it.
			exact.Min = exact.Max = 3000000000L;
			ExtensionDataQueryStuff typeOnly = new ExtensionDataQueryStuff();
			typeOnly.MimeExpressions = "audio/.*";

			ExtensionDataQueryStuff back = (ExtensionDataQueryStuff)ExtensionDataQueryStuff.Create(exact.GetRawData());
			Assert.Equal(3000000000L, back.Max);
			back = (ExtensionDataQueryStuff)ExtensionDataQueryStuff.Create(typeOnly.GetRawData());
			// With no maximum set, the decoded Max is long.MaxValue, meaning no upper bound.
			Assert.Equal(long.MaxValue, back.Max);
		}

		[Fact]
		public void RouteTablePatchesRebuildTheTableOnTheOtherSide()
		{
			RouteTable local = new RouteTable(null, RouteTable.Vs.Infinity, RouteTable.Vs.TableLength);
			local.IncorporateWord("madonna", 1);
			// A delta against an all-infinity table gives the patches that turn a freshly reset
			// remote table into the local one.
			RouteTable patch = local.Delta(RouteTable.GetInfiniteRouteTable(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength));

			RouteTable remote = new RouteTable(null);
			// The reset route goes first, giving the remote table its length and infinity before
			// any patch arrives.
			Assert.True(remote.AddRoute(new Route(new Route(RouteTable.Vs.Infinity, RouteTable.Vs.TableLength).GetRawData())));
			foreach (Route r in patch.Patches())
				Assert.True(remote.AddRoute(new Route(r.GetRawData())));

			Assert.True(remote.IsValid);
			Assert.True(remote.ForwardQuery(new uint[] {RouteTable.XORWord("madonna")}, 2));
			// A word that was never incorporated must not be forwarded, so the patch cannot have
			// marked every slot.
			Assert.False(remote.ForwardQuery(new uint[] {RouteTable.XORWord("beethoven")}, 2));
		}

		[Fact]
		public void RouteTableResetToAnotherLengthStillAnswersQueries()
		{
			RouteTable remote = new RouteTable(null);
			// The same remote table is reset a second time to a smaller length, and it must answer
			// from the 8192-slot table alone.
			foreach (int length in new int[] {65536, 8192})
			{
				RouteTable local = new RouteTable(null, RouteTable.Vs.Infinity, length);
				local.IncorporateWord("madonna", 1);
				RouteTable patch = local.Delta(RouteTable.GetInfiniteRouteTable(RouteTable.Vs.Infinity, length));
				Assert.True(remote.AddRoute(new Route(new Route(RouteTable.Vs.Infinity, length).GetRawData())));
				foreach (Route r in patch.Patches())
					Assert.True(remote.AddRoute(new Route(r.GetRawData())));
				Assert.True(remote.ForwardQuery(new uint[] {RouteTable.XORWord("madonna")}, 2));
				Assert.False(remote.ForwardQuery(new uint[] {RouteTable.XORWord("beethoven")}, 2));
			}
		}
	}
}
