using System;
using System.Net;

namespace WunderlistLib
{
    /// <summary>
    /// WebClient that keeps the status code of the last response it received.
    /// </summary>
    public class WebClientEx : WebClient
    {
        private WebResponse _response;

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            _response = base.GetWebResponse(request);
            return _response;
        }

        public HttpStatusCode StatusCode()
        {
            var response = _response as HttpWebResponse;
            return response == null ? 0 : response.StatusCode;
        }
    }
}
