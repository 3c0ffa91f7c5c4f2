using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.Utilities.RestClient;
using VALNEVIK.Trinity.SDK;
using VALNEVIK.Trinity.SDK.Contracts;
using VALNEVIK.Trinity.SDK.Services;
using Xunit;

namespace VALNEVIK.Trinity.SDK.Tests
{
    /// <summary>
    /// The Trinity stand-in, started once in-process on a free 127.0.0.1 port with a developer key.
    /// </summary>
    public sealed class TrinityService : IDisposable
    {
        public const string DeveloperKey = "test-developer-key";
        private readonly WebApplication _app = TrinityApiStandIn.Start("--urls", "http://127.0.0.1:0", "--ApiKey", DeveloperKey);

        /// <summary>
        /// Read after Start, so it holds the port actually bound, not 0.
        /// </summary>
        public string Url => _app.Urls.First();

        public void Dispose() => _app.StopAsync().Wait();
    }

    public class TrinityApiClientTests : IClassFixture<TrinityService>
    {
        /// <summary>
        /// Shared by all tests for storage posts and document downloads, which don't go through the
        /// SDK client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly TrinityService _service;
        private readonly TrinityApiClient _client;

        public TrinityApiClientTests(TrinityService service)
        {
            _service = service;
            _client = NewClient();
        }

        /// <summary>
        /// Passing key null gives a client that sends no developer key, as the refusal test needs.
        /// </summary>
        private TrinityApiClient NewClient(string key = TrinityService.DeveloperKey) =>
            new TrinityApiClient(new TrinityConfiguration(key, _service.Url, 0, 0, TimeSpan.FromSeconds(30)), Guid.NewGuid());

        /// <summary>
        /// Uploads a file as a caller does: begin, post the storage form, end.
        /// </summary>
        private static EndS3UploadResponse Upload(ITrinityApiClient client, string content, string fileName = "bill.txt")
        {
            var upload = client.BeginUploadToS3();
            var form = new MultipartFormDataContent();
            var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(upload.Fields));
            foreach (var field in fields.Where(f => f.Value != null))
            {
                form.Add(new StringContent(field.Value), field.Key);
            }
            form.Add(new StringContent(content), upload.FileFieldKey, fileName);
            Http.PostAsync(upload.Url, form).Result.EnsureSuccessStatusCode();
            return client.EndUploadToS3(upload.Key, fileName);
        }

        /// <summary>
        /// Uploads "bill 0", "bill 1" and so on, and gives the ids in upload order.
        /// </summary>
        private string[] Upload(int count) => Enumerable.Range(0, count).Select(i => Upload(_client, "bill " + i).Id).ToArray();

        private string[] ReceivedIds(ITrinityApiClient client) => client.Bills().Select(b => b.Id).ToArray();

        [Fact]
        public void UploadMakesAReceivedBill_AndAnUnknownKeyIsRefused()
        {
            var bill = Upload(_client, "Invoice 42");

            Assert.False(string.IsNullOrEmpty(bill.Id));
            Assert.Equal("received", bill.Status);
            Assert.InRange(bill.ReceivedOn, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(404, Assert.Throws<RestClientException>(() => _client.EndUploadToS3("no-such-key", "x.txt")).StatusCode);
        }

        [Fact]
        public void BillsListsTheBusinessesReceivedBills_AndNoOtherBusinesses()
        {
            var ids = Upload(2);

            Assert.Equal(ids, ReceivedIds(_client));
            Assert.Empty(NewClient().Bills());
        }

        [Fact]
        public void BillsSinceGivesTheChangedIdsAndLastModified()
        {
            // A business with no bills gets no Last-Modified header, which gives
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, NewClient().Bills(null).Item1);
            // Last-Modified is sent in whole seconds, truncated down. Starting one second early
            // keeps that truncated time at or after before: an update at 10:00:05.7 is sent as
            // 10:00:05, and before is no later than 10:00:04.7.
            var before = DateTime.UtcNow.AddSeconds(-1);
            var ids = Upload(2);

            var changed = _client.Bills(before);
            Assert.Equal(ids, changed.Item2);
            Assert.InRange(changed.Item1, before, DateTime.UtcNow);
            // Item1 is at most one second below the newest update, so one second past it no bill
            // is newer.
            Assert.Empty(_client.Bills(changed.Item1.AddSeconds(1)).Item2);
        }

        [Fact]
        public void MetadataFetchesEachBillOnceInBatches_LeavingOutABatchWithAnUnknownIdButNoOtherFailure()
        {
            // 52 ids span two batches: with "unknown" put first, ids[0] to ids[48] share its batch
            // and are left out, while ids[49] to ids[51] still come back.
            var ids = Upload(52);

            // ids[0] is asked for twice but answered once.
            Assert.Equal(ids.Take(2).OrderBy(i => i), _client.Metadata(new[] { ids[0], ids[1], ids[0] }).Select(m => m.Id).OrderBy(i => i));
            Assert.Equal(ids[2], Assert.Single(_client.Metadata(new[] { ids[2] })).Id);
            Assert.Equal(ids.OrderBy(i => i), _client.Metadata(ids).Select(m => m.Id).OrderBy(i => i));
            var withUnknown = new[] { "unknown" }.Concat(ids).ToArray();
            Assert.Equal(ids.Skip(49).OrderBy(i => i), _client.Metadata(withUnknown).Select(m => m.Id).OrderBy(i => i));
            Assert.Empty(_client.Metadata(null));
            // A blank id asks for the list of bills, which is no single bill's metadata.
            var withUnknownAndBlank = withUnknown.Take(50).Concat(new[] { "" }).ToArray();
            // The unknown id's 404 batch is left out silently, but the blank id, alone in the
            // second batch, gets a list, which fails to deserialize as one bill.
            var failures = Assert.Throws<AggregateException>(() => _client.Metadata(withUnknownAndBlank)).InnerExceptions;
            Assert.Contains(failures, f => f is JsonSerializationException);
        }

        [Fact]
        public void LinkTakesABillOutOfBills_AndUnlinkBringsItBack()
        {
            var ids = Upload(2);

            Assert.True(_client.LinkDocument(ids[0], new AttachmentRelationship()));
            // A linked bill leaves Bills(), which lists only received bills.
            Assert.Equal(new[] { ids[1] }, ReceivedIds(_client));
            Assert.True(_client.UnlinkDocument(ids[0]));
            Assert.Equal(ids, ReceivedIds(_client));
            Assert.True(_client.UnlinkDocument(ids[1]));
            _client.LinkDocument(ids[1], new AttachmentRelationship());
            Assert.Equal(422, Assert.Throws<RestClientException>(() => _client.LinkDocument(ids[1], new AttachmentRelationship())).StatusCode);
        }

        [Fact]
        public void DeleteBillRemovesIt()
        {
            var ids = Upload(2);

            Assert.True(_client.DeleteBill(ids[0]));
            Assert.Equal(new[] { ids[1] }, ReceivedIds(_client));
            // A second delete of the same id gets 404.
            Assert.Equal(404, Assert.Throws<RestClientException>(() => _client.DeleteBill(ids[0])).StatusCode);
        }

        [Fact]
        public async Task GetUriLinksToTheUploadedFile()
        {
            var id = Upload(_client, "Invoice 42", "invoice.txt").Id;

            foreach (var style in new[] { UriType.Inline, UriType.Attachment })
            {
                var document = await Http.GetAsync(_client.GetUri(id, style));
                Assert.Equal("Invoice 42", await document.Content.ReadAsStringAsync());
                Assert.Equal(style.ToString().ToLower(), document.Content.Headers.ContentDisposition.DispositionType);
                Assert.Equal("invoice.txt", document.Content.Headers.ContentDisposition.FileName);
            }
            // An unknown id gives null here, not an exception.
            Assert.Null(_client.GetUri("unknown", UriType.Inline));
        }

        [Fact]
        public void UniqueEmailStaysUntilItIsRegenerated()
        {
            var address = _client.GetUniqueEmail();

            Assert.Equal(address, _client.GetUniqueEmail());
            var renewed = _client.RegenerateUniqueEmail();
            Assert.NotEqual(address, renewed);
            Assert.Equal(renewed, _client.GetUniqueEmail());
        }

        [Fact]
        public void WithoutTheDeveloperKeyTheServiceRefuses()
        {
            var client = NewClient(key: null);

            Assert.Equal(401, Assert.Throws<RestClientException>(() => client.Bills()).StatusCode);
            var error = Assert.Throws<AggregateException>(() => client.Metadata(new[] { "a", "b" }));
            // Both ids fit in one batch, so the 401 is its only failure.
            Assert.Equal(401, Assert.IsType<RestClientException>(Assert.Single(error.InnerExceptions)).StatusCode);
        }
    }
}
