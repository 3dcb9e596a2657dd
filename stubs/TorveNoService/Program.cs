// Stand-in for the TorveNo service, which can't be had here: an HTTP server on 127.0.0.1 that answers
// the app's XML requests from the events and passes in a data file (data.xml beside it), keeps what
// devices upload, and prints a line a request. As a licence server it refuses every licence code.
//   dotnet TorveNoService.dll <port> [data file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

int port = int.Parse(args[0]);
XElement data = XElement.Load(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.xml"));
var kept = new XElement("Kept");

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("TorveNo service on http://127.0.0.1:" + port + "/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    XElement reply = new XElement("Parameters");
    string status = "OK", message = "";
    try
    {
        XElement request = XElement.Load(context.Request.InputStream);
        XElement p = request.Element("Parameters");
        string Param(string name) => (string)p.Element(name) ?? "";
        XElement Pass(string barcode) => data.Elements("Pass").FirstOrDefault(i => (string)i.Element("BarCode") == barcode);
        XElement Event(string id) => data.Elements("Event").FirstOrDefault(i => (string)i.Element("EventId") == id);
        void Fail(string why) { status = "Error"; message = why; }

        string action = (string)request.Element("Action");
        Console.WriteLine(action + " " + string.Join(" ", p.Elements().Where(e => e.Name != "LogData").Select(e => e.Name + "=" + e.Value)));
        switch (action)
        {
            case "ValidateLicence":
                Fail("Invalid licence code");
                break;
            case "DownloadEvent":
                XElement pass = Pass(Param("BarCode"));
                if (pass == null) { Fail("Unknown barcode"); break; }
                XElement ev = Event((string)pass.Element("EventId"));
                reply.Add(ev.Elements().Where(e => e.Name != "Qualifiers"), new XElement("Qualifiers", ev.Element("Qualifiers").ToString(SaveOptions.DisableFormatting)));
                break;
            case "DownloadContact":
                pass = Pass(Param("BarCode"));
                if (pass == null) Fail("Unknown barcode");
                else if ((string)pass.Element("EventId") != Param("EventId")) Fail("Wrong Event");
                else reply.Add(pass.Elements());
                break;
            case "GetBarcodeInfoBULK":
                var found = new XElement("Data");
                var invalid = new XElement("Invalid");
                foreach (XElement r in XElement.Parse(Param("Data")).Elements("R"))
                {
                    pass = Pass((string)r.Element("BarCode"));
                    if (pass == null) invalid.Add(r.Element("BarCode"));
                    else found.Add(new XElement("R", pass.Elements(), r.Element("DateScanned")));
                }
                reply.Add(new XElement("Data", found.HasElements ? found.ToString(SaveOptions.DisableFormatting) : ""),
                          new XElement("InvalidScans", invalid.HasElements ? invalid.ToString(SaveOptions.DisableFormatting) : ""));
                break;
            case "UploadContact":
            case "UpdateContact":
            case "UploadScannedContactBULK":
            case "UploadDeviceLog":
                kept.Add(new XElement(action, p.Elements()));
                if (action == "UploadDeviceLog") Console.WriteLine(Param("LogData"));
                else Console.WriteLine("  kept " + Param("Data"));
                break;
            default:
                Fail("Unknown action");
                break;
        }
    }
    catch (Exception ex)
    {
        status = "Error";
        message = ex.Message;
    }
    if (status == "OK") reply.Add(data.Element("LatestVersion"), data.Element("ReminderInterval"));
    Console.WriteLine("  -> " + status + " " + message);

    byte[] body = Encoding.UTF8.GetBytes(new XElement("Response", new XElement("Status", status), new XElement("StatusMessage", message), reply).ToString());
    context.Response.ContentType = "text/xml";
    context.Response.OutputStream.Write(body, 0, body.Length);
    context.Response.Close();
}
