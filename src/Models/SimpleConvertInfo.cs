using Newtonsoft.Json;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A C# snippet: Header is the method signature and Content its body.
    /// </summary>
    public class SimpleConvertInfo
    {
        public SimpleConvertInfo()
        {
        }

        public SimpleConvertInfo(SimpleConvertInfo src)
        {
            Header = src.Header;
            Content = src.Content;
        }

        public string Header { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// The snippet can only be compiled when it has both a signature and a body.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => !string.IsNullOrWhiteSpace(Header) && !string.IsNullOrWhiteSpace(Content);
    }
}
