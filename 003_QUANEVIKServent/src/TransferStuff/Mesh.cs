/*
 * Holds a URI and a timestamp as XML attributes; the parameterless constructor lets XmlSerializer
 * create instances.
 */
using System;
using System.Xml.Serialization;

namespace QUANEVIK.Servent.TransferStuff
{
	public class Mesh
	{
		[XmlAttribute] public  string		uri;
		[XmlAttribute] public  DateTime		dt;

		public Mesh()
		{
		}

		public  Mesh(string uri, System.DateTime dt)
		{
			this.uri = uri;
			this.dt  = dt;
		}
	}
}
