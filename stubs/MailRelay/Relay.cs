// A small working stand-in for the SOAP mail relay (the "Smtp" web service that
// QUANEVIK.ZALDETOR.com.callelix.www.Smtp in 002 com/callelix/www/Reference.cs calls; the real
// server cannot be had here). It listens on 127.0.0.1, answers the SOAP 1.1 operation SendMessage
// (document/literal, wrapped, namespace http://tempuri.org/) and stores each message it
// gets as files: <folder>/<n>/message.txt and each attachment, decoded, under its own file name.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace MailRelay
{
	/// <summary>
	/// The relay: an HttpListener on http://127.0.0.1:port/ that takes SOAP posts to any path (the
	/// proxy posts to /Smtp.asmx) and writes each message into its own numbered folder.
	/// </summary>
	public class Relay
	{
		public const int DefaultPort = 6025;
		public const string DefaultFolder = "mail";

		const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
		const string NsService = "http://tempuri.org/";

		public readonly int Port;
		public readonly string Folder;
		private HttpListener listener;
		private Thread thread;

		public Relay(int port, string folder)
		{
			this.Port = port;
			this.Folder = Path.GetFullPath(folder);
		}

		/// <summary>
		/// The address the proxy's Url setting should hold.
		/// </summary>
		public string Url
		{
			get { return String.Format("http://127.0.0.1:{0}/Smtp.asmx", Port); }
		}

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? Int32.Parse(args[0]) : DefaultPort;
			string folder = args.Length > 1 ? args[1] : DefaultFolder;
			Relay relay = new Relay(port, folder);
			relay.Start();
			Console.WriteLine("Mail relay stand-in: {0}, storing messages in {1}", relay.Url, relay.Folder);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// Starts listening and serves requests one at a time on a background thread.
		/// </summary>
		public void Start()
		{
			Directory.CreateDirectory(Folder);
			listener = new HttpListener();
			listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", Port));
			listener.Start();
			thread = new Thread(new ThreadStart(Serve));
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			listener.Close();
			thread.Join();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					// The listener was closed by Stop.
					return;
				}
				try
				{
					Answer(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
				}
			}
		}

		private void Answer(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			if (request.HttpMethod != "POST")
			{
				response.StatusCode = 405;
				response.Close();
				return;
			}

			string operation;
			string reply;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(request.InputStream);
				XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("soap", NsSoap);
				ns.AddNamespace("t", NsService);
				XmlElement call = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body/t:*", ns);
				if (call == null)
					throw new Exception("The SOAP body holds no call in " + NsService);
				operation = call.LocalName;
				if (operation == "SendMessage")
				{
					XmlElement m = (XmlElement)call.SelectSingleNode("t:m", ns);
					if (m == null)
						throw new Exception("SendMessage has no message (m)");
					XmlElement to = Child(m, "To");
					if (to == null || to.InnerText.Trim().Length == 0)
						throw new Exception("The message has no recipient (To)");
					Store(m, new string[] { "From", "To", "Cc", "Bcc", "Subject", "Body" }, m.SelectNodes("t:Attachments/t:Attachment", ns));
				}
				else
					throw new Exception("Unknown operation " + operation);
				reply = String.Format("<{0}Response xmlns=\"{1}\" />", operation, NsService);
				response.StatusCode = 200;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Refused a request: {0}", e.Message);
				reply = String.Format("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>{0}</faultstring></soap:Fault>", System.Security.SecurityElement.Escape(e.Message));
				response.StatusCode = 500;
			}

			byte[] buf = Encoding.UTF8.GetBytes(String.Format(
				"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"{0}\"><soap:Body>{1}</soap:Body></soap:Envelope>",
				NsSoap, reply));
			response.ContentType = "text/xml; charset=utf-8";
			response.ContentLength64 = buf.Length;
			response.OutputStream.Write(buf, 0, buf.Length);
			response.Close();
		}

		/// <summary>
		/// Writes the message into the next numbered folder: message.txt with a header line for each
		/// field that came (the body last, after a blank line), then each attachment.
		/// </summary>
		private void Store(XmlElement message, string[] fields, XmlNodeList attachments)
		{
			string dir = NextMessageFolder();

			StringBuilder headers = new StringBuilder();
			string body = "";
			foreach (string field in fields)
			{
				XmlElement e = Child(message, field);
				if (e == null)
					continue;
				if (field == "Body")
					body = e.InnerText;
				else
					headers.AppendFormat("{0}: {1}\r\n", field, e.InnerText);
			}

			int i = 0;
			foreach (XmlElement a in attachments)
			{
				i++;
				XmlElement name = Child(a, "Name");
				XmlElement data = Child(a, "Data");
				string fileName = FileNameOf(name == null ? "" : name.InnerText);
				if (fileName.Length == 0 || fileName == "message.txt" || File.Exists(Path.Combine(dir, fileName)))
					fileName = String.Format("attachment{0}_{1}", i, fileName);
				File.WriteAllBytes(Path.Combine(dir, fileName), data == null ? new byte[0] : Convert.FromBase64String(data.InnerText));
				headers.AppendFormat("Attachment: {0}\r\n", fileName);
			}

			File.WriteAllText(Path.Combine(dir, "message.txt"), headers.ToString() + "\r\n" + body, new UTF8Encoding(false));
			Console.WriteLine("Stored message in {0}", dir);
		}

		private string NextMessageFolder()
		{
			int n = 0;
			foreach (string d in Directory.GetDirectories(Folder))
			{
				int k;
				if (Int32.TryParse(Path.GetFileName(d), out k) && k > n)
					n = k;
			}
			string dir = Path.Combine(Folder, (n + 1).ToString());
			Directory.CreateDirectory(dir);
			return dir;
		}

		private static XmlElement Child(XmlElement parent, string localName)
		{
			foreach (XmlNode n in parent.ChildNodes)
				if (n is XmlElement && n.LocalName == localName && n.NamespaceURI == NsService)
					return (XmlElement)n;
			return null;
		}

		/// <summary>
		/// The last part of a path, Windows or Unix: the sender names attachments by their full path.
		/// </summary>
		private static string FileNameOf(string name)
		{
			int i = name.LastIndexOfAny(new char[] { '\\', '/' });
			return name.Substring(i + 1).Trim();
		}
	}
}
