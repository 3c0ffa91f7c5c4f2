/*
 * Json.NET shape of the reply to EndUploadToS3, which posts a key and file name to the
 * direct-upload link endpoint; it carries the resulting ids, status, OCR data and timestamps.
 */
using System;
using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    public class EndS3UploadResponse
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "document_id")]
        public string DocumentId { get; set; }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "channel")]
        public string Channel { get; set; }

        /// <summary>
        /// Several C# names differ from their JSON fields, such as ReceivedOn for received_at and
        /// ModifiedOn for updated_at, so search by the JsonProperty name.
        /// </summary>
        [JsonProperty(PropertyName = "received_at")]
        public DateTime ReceivedOn { get; set; }

        [JsonProperty(PropertyName = "ocr_data")]
        public InTrayData InTrayData { get; set; }

        [JsonProperty(PropertyName = "global_business_number")]
        public string GlobalBusinessNumber { get; set; }

        [JsonProperty(PropertyName = "created_at")]
        public DateTime CreatedOn { get; set; }

        [JsonProperty(PropertyName = "updated_at")]
        public DateTime ModifiedOn { get; set; }
    }
}
