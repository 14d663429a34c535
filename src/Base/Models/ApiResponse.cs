using Newtonsoft.Json;

namespace SQLServer2MongoDb.Base.Models
{
    /// <summary>
    /// The config service's answer envelope: {statusCode, message, data}.
    /// </summary>
    public class ApiResponse
    {
        public enum StatusCode
        {
            OK = 200,
        }

        public int statusCode { get; set; }
        public string message { get; set; } = string.Empty;
        public object data { get; set; }

        /// <summary>
        /// Reads the response body text. A body that is not the envelope (for example the error
        /// text of a failed request) becomes the message, so callers show it to the user.
        /// </summary>
        public static ApiResponse Parse(object o)
        {
            string text = o.ToString();
            try
            {
                ApiResponse res = JsonConvert.DeserializeObject<ApiResponse>(text);
                if (res != null)
                {
                    return res;
                }
            }
            catch (JsonException)
            {
            }
            return new ApiResponse() { message = text };
        }
    }
}
