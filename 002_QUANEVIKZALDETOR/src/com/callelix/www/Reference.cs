/*
 * SOAP client proxy for a mail-sending web service with two operations: Send, which takes four
 * strings, and SendMessage, which takes a Message with copy fields and attachments. Each operation
 * has a blocking call and a Begin/End pair for asynchronous use.
 */
namespace QUANEVIK.ZALDETOR.com.callelix.www
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Web.Services;
	using System.Web.Services.Description;
	using System.Web.Services.Protocols;
	using System.Xml.Serialization;

	[DesignerCategory("code")]
	[DebuggerStepThrough]
	[WebServiceBinding(Name = "SmtpSoap", Namespace = "http://tempuri.org/")]
	public class Smtp : SoapHttpClientProtocol
	{
		public Smtp()
		{
			// The endpoint comes from the app setting keyed by this class's full name, with a
			// built-in default when that key is absent.
			this.Url = System.Configuration.ConfigurationManager.AppSettings["QUANEVIK.ZALDETOR.com.callelix.www.Smtp"] ?? "http://www.mailrelay.example/Smtp.asmx";
		}

		[SoapDocumentMethod("http://tempuri.org/Send", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void Send(string from, string to, string subject, string body)
		{
			// Arguments travel as wrapped literal elements in the order given; SOAP faults from
			// the service surface as exceptions here.
			this.Invoke("Send", new object[] { from, to, subject, body });
		}

		public IAsyncResult BeginSend(string from, string to, string subject, string body, AsyncCallback callback, object asyncState)
		{
			return this.BeginInvoke("Send", new object[] { from, to, subject, body }, callback, asyncState);
		}

		/// <summary>
		/// Must receive the IAsyncResult from the matching BeginSend; errors from the call are
		/// raised here.
		/// </summary>
		public void EndSend(IAsyncResult asyncResult)
		{
			this.EndInvoke(asyncResult);
		}

		[SoapDocumentMethod("http://tempuri.org/SendMessage", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void SendMessage(Message m)
		{
			this.Invoke("SendMessage", new object[] { m });
		}

		public IAsyncResult BeginSendMessage(Message m, AsyncCallback callback, object asyncState)
		{
			return this.BeginInvoke("SendMessage", new object[] { m }, callback, asyncState);
		}

		public void EndSendMessage(IAsyncResult asyncResult)
		{
			this.EndInvoke(asyncResult);
		}
	}

	/// <summary>
	/// Public fields are serialized as XML elements in the service namespace, and null fields are
	/// left out of the request.
	/// </summary>
	[XmlType(Namespace = "http://tempuri.org/")]
	public class Message
	{
		public string From;
		public string To;
		public string Subject;
		public string Body;
		public string Cc;
		public string Bcc;
		public Attachment[] Attachments;
	}

	[XmlType(Namespace = "http://tempuri.org/")]
	public class Attachment
	{
		public string Name;

		/// <summary>
		/// The bytes are sent as base64 text.
		/// </summary>
		[XmlElement(DataType = "base64Binary")]
		public byte[] Data;
	}
}
