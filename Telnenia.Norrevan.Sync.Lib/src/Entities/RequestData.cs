/*
 * Describes one web request: the URL, GET or POST, and optional JSON content.
 */
namespace Telnenia.Norrevan.Sync.Lib.Entities
{
    public enum RequestDataType
    {
        GET,
        POST
    }

    public class RequestData
    {
        public string Url { get; set; }
        public RequestDataType RequestType { get; set; }
        public string JSONContent { get; set; }

        /// <summary>
        /// jsonContent defaults to null, so a GET can be built from only a URL and type.
        /// </summary>
        public RequestData(string url, RequestDataType requestType, string jsonContent = null)
        {
            this.Url = url;
            this.RequestType = requestType;
            this.JSONContent = jsonContent;
        }
    }
}
