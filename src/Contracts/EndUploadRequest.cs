/*
 * Json.NET body for EndUploadToS3, serialized as an object with key and file_name fields.
 */
using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    public class EndUploadRequest
    {
        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "file_name")]
        public string Filename { get; set; }
    }
}
