using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;

namespace TorveNo.PRIVOVIO.Core.Connection
{
    /// <summary>
    /// The device's identity, taken from the selected licence and sent with every request.
    /// </summary>
    public class Credentials
    {
        public string Code;
        public long DeviceId;

        public Credentials()
        {
            Code = DB.Licence.Code;
            DeviceId = DB.Licence.DeviceId;
        }
    }

    /// <summary>
    /// One call to the TorveNo service: an XML document POSTed to the service address (setting
    /// TORVENO_SERVICE_URL), answered by a Response document.
    /// </summary>
    public class Request
    {
        public static string ServiceUrl = "https://service.torveno.example/handler";

        private static readonly HttpClient _Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly XElement _Request;
        private Response _Response;

        public Request(Credentials credentials)
        {
            XElement cred = new XElement("Credentials");
            if (credentials != null)
            {
                cred.Add(new XElement("Code", credentials.Code), new XElement("DeviceId", credentials.DeviceId));
            }
            _Request = new XElement("Request", cred, new XElement("ObjectType"), new XElement("Action"), new XElement("Parameters"));
        }

        public void SetObjectType(string type)
        {
            _Request.Element("ObjectType").Value = type;
        }

        public void SetAction(string action)
        {
            _Request.Element("Action").Value = action;
        }

        public void SetParameter(string name, string value)
        {
            _Request.Element("Parameters").SetElementValue(name, value ?? "");
        }

        /// <summary>
        /// Posts the request and keeps the reply; true when the service answers OK. A reply that
        /// reports the latest app version is handed to Lib.CheckForUpdate.
        /// </summary>
        public async Task<bool> Send(bool silent)
        {
            try
            {
                string url = Environment.GetEnvironmentVariable("TORVENO_SERVICE_URL") ?? ServiceUrl;
                HttpResponseMessage reply = await _Client.PostAsync(url, new StringContent(_Request.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"));
                _Response = new Response(XDocument.Parse(await reply.Content.ReadAsStringAsync()));

                string latest = _Response.GetParameter("LatestVersion");
                if (latest != "" && Lib.Main != null)
                {
                    long interval = long.Parse(_Response.GetParameter("ReminderInterval"));
                    Device.BeginInvokeOnMainThread(async () => await Lib.CheckForUpdate(latest, interval));
                }

                return _Response.GetStatus() == "OK";
            }
            catch (Exception ex)
            {
                Lib.WriteToLog("Request.Send", ex.Source, ex.Message);
                return false;
            }
        }

        public Response GetResponse()
        {
            return _Response;
        }
    }
}
