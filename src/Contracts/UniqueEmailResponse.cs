using Newtonsoft.Json;

namespace VALNEVIK.Trinity.SDK.Contracts
{
    /// <summary>
    /// The business's mailbox address, to which bills can be emailed.
    /// </summary>
    public class UniqueEmailResponse
    {
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }
    }
}
