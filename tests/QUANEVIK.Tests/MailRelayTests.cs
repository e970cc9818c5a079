using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Web.Mail;
using QUANEVIK.Servent;
using Xunit;

namespace QUANEVIK.Tests
{
	public class MailRelayTests
	{
		/// <summary>
		/// ReportErrors whose SOAP proxy talks to the given relay address and gives up after 20 s.
		/// </summary>
		class ReportErrorsTo : ReportErrors
		{
			public ReportErrorsTo(string url)
			{
				s.Url = url;
				// 20 s is below the test's 30 s wait, so a stalled call ends inside the proxy
				// first.
				s.Timeout = 20000;
			}
		}

		/// <summary>
		/// The fatal-error upload as Starter.NotifyUserOfFatalError makes it: the log files are
		/// zipped into logs.zip and the relay stores one message carrying that zip.
		/// </summary>
		[Fact]
		public void ErrorReportArrivesWithTheLogsZipped()
		{
			string dir = Path.Combine(Path.GetTempPath(), "MailRelayTests" + Guid.NewGuid().ToString("N"));
			string logs = Path.Combine(dir, "Logs");
			string mail = Path.Combine(dir, "mail");
			Directory.CreateDirectory(logs);
			string log0 = Path.Combine(logs, "errors_0.txt");
			string log1 = Path.Combine(logs, "errors_1.txt");
			File.WriteAllText(log0, "first log: Initialize2 vvvvvvvv\r\n");
			File.WriteAllText(log1, "second log: System.Exception: test failure\r\n");

			// Binds to port 0 to learn a free port, then frees it for the relay.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			MailRelay.Relay relay = new MailRelay.Relay(port, mail);
			relay.Start();
			try
			{
				ReportErrors mailit = new ReportErrorsTo(relay.Url);
				MailMessage msg_s = new MailMessage();
				msg_s.Subject = "ERROR: Swapper/test";
				msg_s.Body = "App Info and the exception";
				msg_s.To = "errors@vendor.example";
				msg_s.From = msg_s.To;
				msg_s.Attachments.Add(new MailAttachment(log0));
				msg_s.Attachments.Add(new MailAttachment(log1));

				IAsyncResult async = mailit.Begin(msg_s, "http://www.vendor.example/mailman.aspx", "logs.zip", true);
				Assert.True(async.AsyncWaitHandle.WaitOne(30000), "the relay did not answer");
				// End surfaces any error from the call.
				mailit.End(async);

				// The relay stores each message in a folder of its own.
				string[] messages = Directory.GetDirectories(mail);
				Assert.Single(messages);
				string[] files = Directory.GetFiles(messages[0]);
				// Sorted so that logs.zip comes before message.txt.
				Array.Sort(files);
				Assert.Equal(new string[] { Path.Combine(messages[0], "logs.zip"), Path.Combine(messages[0], "message.txt") }, files);
				Assert.Contains("Subject: ERROR: Swapper/test\r\n", File.ReadAllText(files[1]));

				using (ZipArchive zip = new ZipArchive(File.OpenRead(files[0]), ZipArchiveMode.Read))
				{
					// Exactly the two logs, each entry named by the file name alone.
					Assert.Equal(2, zip.Entries.Count);
					foreach (string log in new string[] { log0, log1 })
					{
						ZipArchiveEntry e = zip.GetEntry(Path.GetFileName(log));
						Assert.NotNull(e);
						using (StreamReader r = new StreamReader(e.Open()))
							Assert.Equal(File.ReadAllText(log), r.ReadToEnd());
					}
				}
			}
			finally
			{
				// Stopped before the delete so that the relay no longer uses the folder.
				relay.Stop();
				Directory.Delete(dir, true);
			}
		}
	}
}
