/*
 * Sends one usage event. Log serializes the collected dictionary to JSON, and PostEvent POSTs it
 * to a URL built from the configured base address, the project ID and the collection name. The
 * write key goes in the Authorization header. Any error while posting is swallowed, and the
 * response is not used by Log.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace MacDrive.UsageApp
{
    class Usage
    {
        const string _projectID = "YOUR_KEEN_PROJECT_ID"; //Keenio project ID.

        const string _keenWriteKey = "YOUR_KEEN_WRITE_KEY"; //API write key for Keenio.

        internal static void Log(string collectionName, Dictionary<string, object> properties)
        {
            System.Diagnostics.Trace.TraceInformation(string.Format("Logging {0}", collectionName));

            
            //Serialize properties as JSON and post them as an event.
            var serializer = new JavaScriptSerializer();
            // Anonymous objects serialize by their property names, and nested dictionaries become
            // JSON objects.
            var json = serializer.Serialize(properties);
            PostEvent(collectionName, json);
        }

        static string PostEvent(string collectionName, string contentString)
        {
            try
            {
                // For the "mountVolume" collection, the URL is the base address, then the project
                // ID, then "/events/mountVolume".
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Properties.Settings.Default.EventServiceBaseAddress + _projectID + "/events/" + collectionName);
                request.ContentType = "application/json";
                request.Method = "POST";

                request.Headers.Add(HttpRequestHeader.Authorization, _keenWriteKey);

                byte[] data = Encoding.UTF8.GetBytes(contentString);

                // The request body is written and its stream closed before GetResponse sends the
                // request.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // Returns the response body. GetResponse throws for error statuses, so those
                    // reach the catch and give null.
                    return streamReader.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
