/*
 * Json.NET shape of one bill's metadata, filled from either the single-object or the list response
 * in TrinityApiClient's metadata requests.
 */
using System;
using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    public class MetadataResponse
    {
        [JsonProperty(PropertyName = "thumbnail_url")]
        public string ThumbnailUrl { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "document_id")]
        public string DocumentId { get; set; }

        /// <summary>
        /// BillId has no JsonProperty attribute, so Json.NET binds it by its own name, matching a
        /// BillId field case-insensitively, and leaves it null otherwise.
        /// </summary>
        public string BillId { get; set; }

        [JsonProperty(PropertyName = "ocr_data")]
        public InTrayData InTrayData { get; set; }

        [JsonProperty(PropertyName = "landscape")]
        public bool Landscape { get; set; }

        [JsonProperty(PropertyName = "multiple_pages")]
        public bool MultiplePages { get; set; }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "received_at")]
        public DateTime ReceivedAt { get; set; }

        [JsonProperty(PropertyName = "updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Maps business_serial_number, whereas the bill contracts expose global_business_number
        /// instead.
        /// </summary>
        [JsonProperty(PropertyName = "business_serial_number")]
        public string BusinessSerialNumber { get; set; }

        [JsonProperty(PropertyName = "channel")]
        public string Channel { get; set; }
    }
}
