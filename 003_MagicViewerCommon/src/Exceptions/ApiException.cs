using System;
using System.Net.Http;
using MagicViewerCommon.Enum;

namespace MagicViewerCommon.Exceptions
{
    /// <summary>
    /// APIが失敗の状態を返した
    /// </summary>
    public class ApiException : Exception
    {
        public ApiEndpoint Endpoint { get; }
        public HttpResponseMessage Response { get; }
        public string OptionMessage { get; }

        /// <summary>
        /// The message reads "endpoint: status code", for example "X: 404". The response must not
        /// be null here.
        /// </summary>
        public ApiException(ApiEndpoint endpoint, HttpResponseMessage response, string optionMessage)
            : base(endpoint + ": " + (int)response.StatusCode)
        {
            Endpoint = endpoint;
            // The response is kept for the handler to inspect its content.
            Response = response;
            OptionMessage = optionMessage;
        }
    }
}
