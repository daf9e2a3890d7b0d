/*
 * Sends one object as a JSON POST and turns the JSON reply into another type in a single blocking
 * call. Post serializes with Json.NET, writes the UTF-8 bytes with a matching Content-Length,
 * reads the whole reply as UTF-8 text, logs both bodies at debug level and deserializes into TT.
 */
using System.IO;
using System.Net;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Newtonsoft.Json;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Network
{
    public static class JsonWebServiceCall
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        public static TT Post<T, TT>(string url, int requestTimeOut, T request)
                    where T : class
                    where TT : class
        {
            string jsonString = JsonConvert.SerializeObject(request);

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] requestBytes = encoding.GetBytes(jsonString);

            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
            _log.Debug("JsonWebServiceCall.Post calling URL: " + url);
            _log.Debug("RequestString: {0}", jsonString);
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/json";
            httpRequest.ProtocolVersion = HttpVersion.Version11;
            httpRequest.ContentLength = requestBytes.Length;
            httpRequest.AllowWriteStreamBuffering = true;
            // The timeout argument is in seconds; for example 60 becomes 60000 milliseconds.
            httpRequest.Timeout = requestTimeOut * 1000;

            var requestStream = httpRequest.GetRequestStream();
            try
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }
            finally
            {
                // The request stream is disposed even if the write throws, before the response is
                // requested.
                if (requestStream != null)
                    requestStream.Dispose();
            }
            // Non-success HTTP statuses and timeouts surface here as WebException to the caller.
            var response = (HttpWebResponse)httpRequest.GetResponse();
            string responseString;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseString = reader.ReadToEnd();
            }
            _log.Debug("JsonWebServiceCall responseString = {0}", responseString);

            return JsonConvert.DeserializeObject<TT>(responseString);
        }

    }
}
