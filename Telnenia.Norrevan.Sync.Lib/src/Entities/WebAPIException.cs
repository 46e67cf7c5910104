/*
 * Exception that keeps the RequestData of the failed request alongside its message.
 */
using System;

namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    internal class WebAPIException : Exception
    {
        /// <summary>
        /// Set only by the constructor and exposed read-only.
        /// </summary>
        private RequestData _requestData;
        public RequestData RequestData { get { return this._requestData; } }

        public WebAPIException(string message, RequestData requestData)
            : base(message)
        {
            this._requestData = requestData;
        }
    }
}
