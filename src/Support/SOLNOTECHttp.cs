using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// JSON over HTTP to one server - the last response and its body are kept for the caller to read
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClient client;

        private string baseUrl = string.Empty;
        private HttpResponseMessage response;
        private string content = string.Empty;
        private bool removeCRLF;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="validateCertificate">false accepts any server certificate, such as a self-signed one</param>
        public SOLNOTECHttp(bool validateCertificate)
        {
            var handler = new HttpClientHandler();

            if (!validateCertificate)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }

            client = new HttpClient(handler);
        }

        /// <summary>
        /// The last response - null when nothing answered
        /// </summary>
        public HttpResponseMessage Response { get { return response; } }

        /// <summary>
        /// Strips CR and LF from bodies before they are parsed
        /// </summary>
        public bool RemoveCRLF { get { return removeCRLF; } set { removeCRLF = value; } }

        /// <summary>
        /// Sets the base address and the timeout, then probes the server - true when it answered at all
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="timeoutSeconds"></param>
        /// <param name="probePath"></param>
        /// <returns></returns>
        public bool Link(string baseUrl, int timeoutSeconds, string probePath)
        {
            onConsole?.Invoke($"SOLNOTECHttp: Link() {baseUrl}{probePath}");

            this.baseUrl = baseUrl;
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

            send(HttpMethod.Get, probePath, null, 1);

            return Response != null;
        }

        /// <summary>
        /// GET 'path', parsing the body as T whatever the status - null when it doesn't parse
        /// </summary>
        public T getJSON<T>(string path, int tries) where T : class
        {
            onConsole?.Invoke($"SOLNOTECHttp: getJSON() {path}");

            send(HttpMethod.Get, path, null, tries);

            return getContentJSON<T>();
        }

        /// <summary>
        /// POST 'body' as JSON to 'path', parsing the answer as T whatever the status - null when it doesn't parse
        /// </summary>
        public T postJSON<T>(string path, object body, int tries) where T : class
        {
            onConsole?.Invoke($"SOLNOTECHttp: postJSON() {path}");

            send(HttpMethod.Post, path, JsonConvert.SerializeObject(body), tries);

            return getContentJSON<T>();
        }

        /// <summary>
        /// Parses the last body again, as T
        /// </summary>
        public T getContentJSON<T>() where T : class
        {
            onConsole?.Invoke("SOLNOTECHttp: getContentJSON()");

            try
            {
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp: getContentJSON() failed", e);
            }

            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        public void ClearDefaultHeaders()
        {
            onConsole?.Invoke("SOLNOTECHttp: ClearDefaultHeaders()");

            client.DefaultRequestHeaders.Clear();
        }

        /// <summary>
        /// 
        /// </summary>
        public void AddDefaultHeader(string name, string value)
        {
            onConsole?.Invoke("SOLNOTECHttp: AddDefaultHeader() " + name);

            client.DefaultRequestHeaders.Add(name, value);
        }

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp: Dispose()");

            client.Dispose();
        }

        //
        // sends the request up to 'tries' times, until anything answers
        //
        private void send(HttpMethod method, string path, string body, int tries)
        {
            response = null;
            content = string.Empty;

            for (int i = 0; i < tries && response == null; i++)
            {
                try
                {
                    using (var request = new HttpRequestMessage(method, baseUrl + path))
                    {
                        if (body != null)
                        {
                            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        }

                        response = client.SendAsync(request).GetAwaiter().GetResult();
                    }

                    content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    if (RemoveCRLF)
                    {
                        content = content.Replace("\r", string.Empty).Replace("\n", string.Empty);
                    }
                }
                catch (Exception e)
                {
                    onException?.Invoke($"SOLNOTECHttp: {method} {baseUrl}{path} failed", e);
                }
            }
        }
    }
}
