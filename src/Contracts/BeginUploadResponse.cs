/*
 * Json.NET shapes for the reply that starts a direct upload. The reply holds a target URL, a key,
 * the name of the form field that carries the file, and a nested set of form fields that are sent
 * along with it.
 */
using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    public class BeginUploadResponse
    {
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "fields")]
        public Fields Fields { get; set; }

        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "file_field_name")]
        public string FileFieldKey { get; set; }
    }

    /// <summary>
    /// Each property maps one-to-one to a JSON field name, including the hyphenated encryption
    /// field, whose name can't be a C# identifier.
    /// </summary>
    public class Fields
    {
        [JsonProperty(PropertyName = "AWSAccessKeyId")]
        public string AwsAccessKeyId { get; set; }

        [JsonProperty(PropertyName = "key")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "policy")]
        public string Policy { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "success_action_status")]
        public string SuccessActionStatus { get; set; }  
        
        [JsonProperty(PropertyName = "acl")]
        public string Acl { get; set; }

        [JsonProperty(PropertyName = "x-amz-server-side-encryption")]
        public string XamzServerSideEncryption { get; set; }
    }
}
