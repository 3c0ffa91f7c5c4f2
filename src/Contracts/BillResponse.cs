/*
 * Json.NET shape of one bill in a bills listing; TrinityApiClient's bills calls read a JSON array
 * into a list of these, and the overload with a time filter keeps only each Id.
 */
using System;
using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    public class BillResponse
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
        /// Read by Json.NET from the received_at field; as a non-nullable DateTime it stays
        /// DateTime.MinValue when the field is missing.
        /// </summary>
        [JsonProperty(PropertyName = "received_at")]
        public DateTime ReceivedAt { get; set; }

        [JsonProperty(PropertyName = "ocr_data")]
        public InTrayData OcrData { get; set; }

        [JsonProperty(PropertyName = "global_business_number")]
        public string GlobalBusinessNumber { get; set; }
        
        [JsonProperty(PropertyName = "landscape")]
        public bool Landscape { get; set; }
        
        [JsonProperty(PropertyName = "multiple_pages")]
        public bool MultiplePages { get; set; }
    }
}
