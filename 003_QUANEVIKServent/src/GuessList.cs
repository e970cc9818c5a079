/*
 * Holds candidate endpoints for Guess queries. Push stacks endpoints not yet handed out, and Pop
 * hands out the most recently pushed ones, recording each so it is not given out again. One mutex
 * guards both collections.
 */
using System;
using System.Collections;
using System.Net;
using QUANEVIK.ZALDETOR;
using static QUANEVIK.ZALDETOR.Comparers;
using static QUANEVIK.ZALDETOR.HashCodes;

namespace QUANEVIK.Servent
{
	public class GuessList
	{
		protected readonly Stack Current = new Stack();
		protected readonly Hashtable Used = new Hashtable(new ProviderIpEndPoint(), ComparerIpEndpoint.Comparer());
		protected readonly DbgMutex m = new DbgMutex();

		public GuessList()
		{
		}
		public void Push(Pong p)
		{
			// Only pongs that carry the Guess extension are taken.
			QUANEVIK.Servent.Extensions.IExtension ed = Extensions.ExtensionBase.Find(p.Extensions, Extensions.ExtensionID.Vs.Limewire.Guess);
			if (ed == null) return;
			Push(new IPEndPoint(p.Addr, p.Port));
		}
		public void Push(IPEndPoint ipep)
		{
			if (!Extensions.ExtensionDataGuess.Vs.On) return;
			m.WaitOne();
			try
			{
				if (!Used.Contains(ipep))
				{
					Current.Push(ipep);
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
		}
		public IPEndPoint[] Pop(int Cnt)
		{
			ArrayList alRet = new ArrayList();
			m.WaitOne();
			try
			{
				// Endpoints pushed twice before being popped are discarded here and don't count
				// toward Cnt.
				while (Cnt > 0 && Current.Count > 0)
				{
					IPEndPoint ipep = (IPEndPoint)Current.Pop();
					if (!Used.Contains(ipep))
					{
						Used.Add(ipep, true);
						alRet.Add(ipep);
						Cnt--;
					}
				}
			}
			finally
			{
				m.ReleaseMutex();
			}
			return (IPEndPoint[])alRet.ToArray(typeof(IPEndPoint));
		}
	}
}
