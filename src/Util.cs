/*
 * Shared helpers: hex conversion between byte arrays and strings, which UgiEpc uses for its string
 * form; copying native pointer-and-length data into managed arrays; posting work to the WPF
 * dispatcher or the thread pool; and blocking HTTP requests. LoadUrlAsync joins the last two: it
 * runs LoadUrl on a pool thread, then hands the body and status code to its delegate through the
 * dispatcher, so the delegate runs on the UI thread and may touch UI objects.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;

namespace PrivoTia
{
    class Util
    {
        /// <summary>
        /// data is null whenever LoadUrl did not get a 200, including failures before any response,
        /// so the handler checks it before use.
        /// </summary>
        public delegate void LoadUrlDelegate(byte[] data, System.Net.HttpStatusCode responseCode);

        /// <summary>
        /// Reads two hex digits per byte: "0A1F" becomes {0x0A, 0x1F} and "" becomes an empty
        /// array; Convert.ToByte accepts either letter case and throws FormatException on a non-hex
        /// pair.
        /// </summary>
        internal static byte[] StringToByteArray(string s)
        {
            if (s == null)
            {
                return null;
            }

            byte[] a = new byte[s.Length / 2];
            // For an odd length the last step asks Substring for two characters where only one is
            // left, which throws ArgumentOutOfRangeException; for "0A1" that happens at i = 2.
            for (int i = 0; i < s.Length; i += 2)
            {
                a[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }

            return a;
        }

        internal static string ByteArrayToString(byte[] a)
        {
            if (a == null)
            {
                return "";
            }

            // BitConverter gives "0A-1F" with uppercase digits and dashes, so dropping the dashes
            // yields "0A1F", which StringToByteArray turns back into the same bytes.
            return BitConverter.ToString(a).Replace("-", "");
        }

        internal static DateTime LongToDateTime(long ticks)
        {
            // ticks counts 100-nanosecond units the way DateTime does; the result has
            // DateTimeKind.Unspecified, and a value outside DateTime's range throws
            // ArgumentOutOfRangeException.
            return new DateTime(ticks);
        }

        internal static void RunInMainThread(Action action)
        {
            // Application.Current is null when no WPF application object exists, and then the
            // action is dropped without running.
            Application application = Application.Current;
            if (application != null)
            {
                application.Dispatcher.InvokeAsync(() =>
                {
                    action();
                });
            }
        }

        internal static void RunInBackground(Action action)
        {
            // An exception thrown by action on a pool thread is not caught here and ends the
            // process.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                action();
            });
        }

        internal static Byte[] UnMarshalByteArray(IntPtr ptr, int length)
        {
            // length counts elements, not bytes, in all four helpers, and zero or a negative
            // length gives null rather than an empty array.
            if (length > 0)
            {
                Byte[] array = new Byte[length];
                Marshal.Copy(ptr, array, 0, length);
                return array;
            }
            return null;
        }

        internal static Int32[] UnMarshalIntArray(IntPtr ptr, int length)
        {
            if (length > 0)
            {
                Int32[] array = new Int32[length];
                Marshal.Copy(ptr, array, 0, length);
                return array;
            }
            return null;
        }

        internal static Int64[] UnMarshalLongArray(IntPtr ptr, int length)
        {
            if (length > 0)
            {
                Int64[] array = new Int64[length];
                Marshal.Copy(ptr, array, 0, length);
                return array;
            }
            return null;
        }

        internal static Double[] UnMarshalDoubleArray(IntPtr ptr, int length)
        {
            if (length > 0)
            {
                Double[] array = new Double[length];
                Marshal.Copy(ptr, array, 0, length);
                return array;
            }
            return null;
        }

        public static byte[] CopyStreamToByteArray(Stream input)
        {
            // Reads in 16 KB chunks until Read returns 0; the input stream is left open for its
            // owner to dispose.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public static byte[] LoadUrl(string urlString, string method, byte[] requestData, string contentType, int timeoutSeconds,
                                     bool verboseDebug, out HttpStatusCode responseCode)
        {
            // The cast requires an http or https URL; another scheme makes WebRequest.Create
            // return a different request type and the cast throws InvalidCastException.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlString);
            request.Method = method;

            // Zero keeps HttpWebRequest's own default timeout; otherwise seconds become
            // milliseconds, so 30 gives 30000.
            if (timeoutSeconds != 0)
            {
                request.Timeout = timeoutSeconds * 1000;
            }
            if (contentType != null)
            {
                request.ContentType = contentType;
            }
            if (requestData != null)
            {
#pragma warning disable CRR0001 // You are disposing a disposable object returned from an invocation
                // The body has to be written before GetResponse; the stream is closed here so the
                // request can be sent. Opening it connects, so a transport failure shows here.
                try
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(requestData, 0, requestData.Length);
                    }
                }
                catch (WebException)
                {
                    // Any WebException while sending the body is reported as RequestTimeout,
                    // whatever its actual cause.
                    responseCode = HttpStatusCode.RequestTimeout;
                    return null;
                }
#pragma warning restore CRR0001 // You are disposing a disposable object returned from an invocation
            }

            if (verboseDebug)
            {
                foreach (string header in request.Headers.AllKeys)
                {
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // e.Response holds the server's reply for HTTP error statuses such as 404 and is
                // null when no response arrived, which the next line maps to RequestTimeout.
                response = (HttpWebResponse)e.Response;
            }
            responseCode = response != null ? response.StatusCode : HttpStatusCode.RequestTimeout;

            if (responseCode != HttpStatusCode.OK)
            {
                // Any status other than 200, including other 2xx codes, gives null and the body is
                // never read; the response is closed so that its connection goes back to the pool.
                if (response != null)
                {
                    response.Close();
                }
                return null;
            }

            using (Stream stream = response.GetResponseStream())
            {
                byte[] data = CopyStreamToByteArray(stream);
                if (verboseDebug)
                {
                    foreach (string header in response.Headers.AllKeys)
                    {
                    }
                }
                return data;
            }
        }

        public static string LoadUrl(string urlString, bool verboseDebug)
        {
            HttpStatusCode responseCode;

            byte[] data = LoadUrl(urlString, "GET", null, null, 0, verboseDebug, out responseCode);
            if (data == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(data);
        }

        public static void LoadUrlAsync(string urlString, string method, byte[] requestData, string contentType, int timeoutSeconds,
                                 bool verboseDebug, LoadUrlDelegate del)
        {
            RunInBackground(() =>
            {
                HttpStatusCode responseCode;

                byte[] response = LoadUrl(urlString, method, requestData, contentType, timeoutSeconds, verboseDebug, out responseCode);

                // The status code is captured after LoadUrl returns, so the delegate sees both
                // values together on the UI thread, or never runs if there is no Application.
                RunInMainThread(() =>
                {
                    del(response, responseCode);
                });
            });
        }
    }
}
