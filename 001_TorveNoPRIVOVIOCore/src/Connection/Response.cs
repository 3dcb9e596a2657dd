/*
 * Wraps a parsed XML reply and reads values at fixed paths under its Response root: the status,
 * its message, and the Parameters or Payload element or a named child of either.
 */
using System.Xml.Linq;

namespace TorveNo.PRIVOVIO.Core.Connection
{
	public class Response
	{
		XDocument doc;

		public Response(XDocument d)
		{
			this.doc = d;
		}

		public string GetStatus()
		{
			string val = XMLFunctions.GetXMLNodeText(doc, "Response/Status");
			return val;
		}

		public string GetStatusMessage()
		{
			string val = XMLFunctions.GetXMLNodeText(doc, "Response/StatusMessage");
			return val;
		}

		public string GetParameter(string Name)
		{
			// Name becomes the last path step; if no such element is found, the result is an empty
			// string, not null.
			XElement e = XMLFunctions.SelectSingleNode(doc, "Response/Parameters/" + Name);

			if (e != null)
			{
				string val = e.Value;
				return val;
			}

			return "";
		}

		public XElement GetParameters()
		{
			// Unlike GetParameter, the result is returned without a null check.
			XElement e = XMLFunctions.SelectSingleNode(doc, "Response/Parameters");
			return e;
		}

		public XElement GetPayload()
		{
			XElement e = XMLFunctions.SelectSingleNode(doc, "Response/Payload");
			return e;
		}

		public string GetPayloadData(string Name)
		{
			XElement e = XMLFunctions.SelectSingleNode(doc, "Response/Payload/" + Name);
			if (e != null)
			{
				string val = e.Value;
				return val;
			}

			return "";
		}
	}
}
