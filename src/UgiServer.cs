/*
 * Thin asynchronous JSON client for a remote service, shared through a lazily created singleton
 * that holds the base URL and the debug level. ApiGet and ApiPost build the request. ApiCommonJson
 * turns a 200 response from UTF-8 JSON into the requested type. ApiGeneric adds the base URL to
 * the path and hands the call to Util.LoadUrlAsync. Results come back through delegates, not
 * return values.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Text;

namespace PrivoTia
{
	internal class UgiServer
	{
		/// <summary>
		/// The declaration order matters, because levels are compared with &gt;=, with Verbose the
		/// highest.
		/// </summary>
		public enum DebugLevels
		{
			None,
			Error,
			OneLine,
			Data,
			Verbose
		}

        // can access from anywhere
        static UgiServer singleton;
        /// <summary>
        /// Lazily creates the shared instance with the service URL of UGI_SERVER_URL, else the
        /// default one, and OneLine logging.
        /// There is no locking, so two threads making the first call at once can each build an
        /// instance.
        /// </summary>
        public static UgiServer Singleton()
        {
            if (singleton == null)
            {
                singleton = new UgiServer();
                singleton.ServerUrlBase = System.Environment.GetEnvironmentVariable("UGI_SERVER_URL") ?? "https://api.rfid-service.example";
                singleton.DebugLevel = UgiServer.DebugLevels.OneLine;
            }
            return singleton;
        }

        /// <summary>
        /// Set only inside Singleton.
        /// </summary>
        public string ServerUrlBase { get; private set; }

        public UgiServer.DebugLevels DebugLevel { get; set; }

		public delegate void ApiGenericDelegate(byte[] data, HttpStatusCode responseCode);

		public void ApiGeneric(string path, string method, byte[] requestData, string contentType, int timeoutSeconds, ApiGenericDelegate del)
		{
			// Detailed logging is requested only at Verbose, and the body and status code reach
			// del unchanged.
			Util.LoadUrlAsync(this.ServerUrlBase + path, method, requestData, contentType, timeoutSeconds, this.DebugLevel >= DebugLevels.Verbose, delegate(byte[] data, HttpStatusCode responseCode)
			{
				del(data, responseCode);
			});
		}

		public delegate void ApiJsonDelegate<RESULT_TYPE>(RESULT_TYPE result, HttpStatusCode responseCode);

		public void ApiCommonJson<RESULT_TYPE>(string path, string method, byte[] requestData, string contentType, int timeoutSeconds, ApiJsonDelegate<RESULT_TYPE> del)
		{
			this.ApiGeneric(path, method, requestData, contentType, timeoutSeconds, delegate(byte[] data, HttpStatusCode responseCode)
			{
				// Only a 200 response is parsed. Any other code, such as 404, yields
				// default(RESULT_TYPE), which is null for classes, along with the code so the
				// caller can tell the cases apart.
				if (responseCode == HttpStatusCode.OK)
				{
					string json = Encoding.UTF8.GetString(data);
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					RESULT_TYPE result = serializer.Deserialize<RESULT_TYPE>(json);
					del(result, responseCode);
				}
				else
				{
					del(default(RESULT_TYPE), responseCode);
				}
			});
		}

		public void ApiGet<RESULT_TYPE>(string path, int timeoutSeconds, ApiJsonDelegate<RESULT_TYPE> del)
		{
			this.ApiCommonJson(path, "GET", null, null, timeoutSeconds, del);
		}

		/// <summary>
		/// The parameters object becomes the JSON request body, so new { a = 1 } is sent as
		/// {"a":1}.
		/// </summary>
		public void ApiPost<RESULT_TYPE>(string path, object parameters, int timeoutSeconds, ApiJsonDelegate<RESULT_TYPE> del)
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			string json = serializer.Serialize(parameters);

			byte[] requestData = Encoding.UTF8.GetBytes(json);
			this.ApiCommonJson(path, "POST", requestData, "application/json; charset=utf-8", timeoutSeconds, del);
		}
	}
}
