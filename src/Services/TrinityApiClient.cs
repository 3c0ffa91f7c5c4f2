/*
 * Synchronous client for a REST API scoped to one business, where every URL starts with
 * api/businesses/{business id}/ and covers bills, metadata, link state, deletion, download URIs,
 * direct uploads and a mailbox address. Each public method builds a fresh REST client through
 * CreateRestClientFunc, runs one request inside LogAction to time and log it, blocks for the
 * response and then disposes the client. Metadata fans out: ids are de-duplicated, grouped into
 * blocks of 50 and fetched by parallel tasks that add into one synchronized collection. The
 * constructor fixes the configuration, logger and business id, which every call shares.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.RestClient;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;
using VALNEVIK.Trinity.SDK.Contracts;
using Newtonsoft.Json;
using VALNEVIK.Trinity.SDK.Exceptions;
using BtsEntities = VALNEVIK.Huxley.API.Entities;

namespace VALNEVIK.Trinity.SDK.Services
{
    public class TrinityApiClient: ITrinityApiClient
    {
        private readonly ITrinityConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly string _businessId;
        /// <summary>
        /// Builds a log line from the elapsed milliseconds, so the text is formatted only after the
        /// action has finished.
        /// </summary>
        private delegate string LogActionMessage(long millisecondsTaken);
        /// <summary>
        /// Appended to the data-file GUID to form the business id used in every URL.
        /// </summary>
        private const string SourceSystemSuffix = "_ARL";
        /// <summary>
        /// Factory for the REST client that each call creates and disposes; it starts as
        /// CreateRestClient and, being internal, can be replaced by code in the same assembly, for
        /// example to supply a fake client.
        /// </summary>
        internal Func<ITrinityConfiguration, IHttpRestClient> CreateRestClientFunc;
        
        #region Packaged for Ext Device

        public TrinityApiClient(ITrinityConfiguration configuration, Guid dataFileGuid) : this(configuration, dataFileGuid, logger: null)
            {}

        public TrinityApiClient(ITrinityConfiguration configuration, Guid dataFileGuid, ILogger logger)
        {
            _configuration = configuration;
            // A null argument falls back to the class logger from LogManager rather than turning
            // logging off.
            _logger = logger ?? LogManager.GetCurrentClassLogger();
            // GUID in D format, hyphenated and without braces, followed by the suffix, giving
            // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx_ARL.
            _businessId = $"{dataFileGuid:D}{SourceSystemSuffix}";
            CreateRestClientFunc = CreateRestClient;
        }

        /// <summary>
        /// Gets a list of <see cref="BillResponse"/>. No paging is provided at this stage
        /// </summary>
        /// <returns></returns>
        public List<BillResponse> Bills()
        {
            string billsUrl = $"api/businesses/{_businessId}/bills?filter=received";
            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(_logger,
                                 () => httpClient.GetJson<List<BillResponse>>(billsUrl),
                                 millis => $"TrinityApi:Bills [Action=GetJson; Url={billsUrl}; Time={millis}]");
            }
        }

        /// <summary>
        /// Gets metadata for the passed bills
        /// </summary>
        /// <param name="billIds">IEnumerable</param>
        /// <param name="includeLineItems">Indicates if line items should be returned with each record</param>
        /// <returns></returns>
        public List<MetadataResponse> Metadata(string[] billIds, bool includeLineItems = false)
        {
            // A null array becomes an empty list, which creates no tasks and returns an empty
            // result.
            return ExtendedMetadataCall(billIds?.ToList() ?? new List<string>(), includeLineItems);
        }

        /// <summary>
        /// Gets a list of <see cref="BillResponse"/>
        /// </summary>
        /// <param name="lastModifiedTime">The last modified time provided must be in UTC time zone. This is the time of the last run from the client application</param>
        /// <returns>A tuple of . The first item is the last modified DateTime recieved from the Trinity API. The second item is a list of bill ids.</returns>
        public Tuple<DateTime, List<string>> Bills(DateTime? lastModifiedTime)
        {
            // The custom format writes T and Z literally and does not convert the value, so the
            // caller must already pass UTC; with no value the filter is left out and all received
            // bills are listed.
            var updatedSince = lastModifiedTime.HasValue ? $"&updated_since={lastModifiedTime.Value:yyyy-MM-ddTHH:mm:ssZ}" : string.Empty;
            var billsUrl = $"api/businesses/{_businessId}/bills?filter=received{updatedSince}";
            using(var httpClient = CreateRestClientFunc(_configuration))
            {
                var r = LogAction(_logger,
                     () =>
                     {
                         // Keeping the request task in message lets its Result be read below for
                         // headers after the body has been deserialized.
                         var message = httpClient.Get(billsUrl);
                         var response = message.WaitForResponseAndDeserializeAsJson<List<BillResponse>>(_configuration.RequestTimeout);
                         // Takes the Last-Modified content header; DateTimeOffset.DateTime drops
                         // the offset, and a missing header yields DateTime.MinValue.
                         var lastModified = message.Result.Content.Headers.LastModified?.DateTime ?? DateTime.MinValue;
                         return new {response, lastModified};
                     },
                     millis => $"TrinityApi:Bills [Action=Get; Url={billsUrl}; Time={millis}]");

                // Only the ids are kept, and the rest of each BillResponse is dropped; the header
                // time comes first in the tuple.
                return new Tuple<DateTime, List<string>>(r.lastModified, r.response.Select(b => b.Id).ToList());
            }
        }

        /// <summary>
        /// Links the Trinity Bill with its associated AttachmentId.
        /// </summary>
        /// <param name="id">The AttachmentId to link</param>
        /// <param name="relationship">The relationship object </param>
        /// <returns></returns>
        public bool LinkDocument(string id, BtsEntities.AttachmentRelationship relationship)
        {
            return CallLink(id, true, relationship);
        }

        public bool UnlinkDocument(string id)
        {
            // Unlinking passes no relationship, so CallLink sends a null body.
            return CallLink(id, false);
        }

        /// <summary>
        /// Linking and unlinking share one PUT to the relationships endpoint; only the type query
        /// value and the body differ.
        /// </summary>
        private bool CallLink(string id, bool link, BtsEntities.AttachmentRelationship relationship = null)
        {
            var linkString = link ? "link" : "unlink";
            var url = $"api/businesses/{_businessId}/bills/{id}/relationships?type={linkString}";
            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(_logger,
                    () =>
                    {

                        // When linking, the body wraps the single relationship in a one-item list;
                        // when unlinking it is null and relationship is never read.
                        var bodyObject = link ? new
                                            Huxley.ApplicationServices.Attachment.UpdateRelationshipRequest
                                            { Relationships 
                                                = new[] {relationship}.ToList()
                                            } : null;
                        var task = httpClient.PutJson(url, bodyObject);
                        try
                        {
                            task.WaitForResponseAndEnsureSuccess(_configuration.RequestTimeout);
                        }
                        catch (RestClientException e)
                        {
                            // A failure whose message mentions a transition from 'received' is
                            // reported as success rather than thrown; every other
                            // RestClientException propagates.
                            if (e.Message.Contains("cannot transition from 'received'")) { return true; }
                            throw;
                        }
                        return task.Result.IsSuccessStatusCode;
                    },
                    millis => $"TrinityApi:CallLink [Action=Put; Url={url}; Time={millis}]");
            }
        }

        
        public bool DeleteBill(string trinityBillId)
        {
            var url = $"api/businesses/{_businessId}/bills/{trinityBillId}";
            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(_logger,
                    () =>
                    {
                        // Deletes by bill id with no request body; the result is the response's
                        // success flag, read after WaitForResponseAndEnsureSuccess returns.
                        var task = httpClient.Delete(url, null);
                        task.WaitForResponseAndEnsureSuccess(_configuration.RequestTimeout);
                        return task.Result.IsSuccessStatusCode;
                    },
                    millis => $"TrinityApi:DeleteBill [Action=Delete; Url={url}; Time={millis}]");
            }
        }

        private const string BillsMetadataUriTemplate = "api/businesses/{0}/bills/{1}";
        /// <summary>
        /// Maximum ids per metadata request: 120 distinct ids become blocks of 50, 50 and 20,
        /// fetched by three parallel requests.
        /// </summary>
        internal const int BlockSize = 50;

        public string GetUri(string trinityBillId, UriType uriType)
        {
            var url = $"api/businesses/{_businessId}/bills/{trinityBillId}/url?style={uriType.ToString().ToLower()}";

            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                var result = LogAction(
                  _logger,
                  () =>
                  {
                      var task = httpClient.Get(url);
                      // Waits for the configured timeout, or one minute when none is set; the
                      // result is taken from the response's Location header, not its body.
                      task.Wait(_configuration.RequestTimeout ?? TimeSpan.FromMinutes(1));
                      return task.Result.Headers.Location;
                  },
                  millis => $"TrinityApi:GetUri [Action=Get; Url={url}; Time={millis}]");

                // A response without a Location header yields null rather than an error.
                if (result == null)
                {
                    return null;
                }

                return result.AbsoluteUri;
            }
        }

        /// <summary>
        /// Gets the location, identifiers, and form fields for direct upload to S3.
        /// </summary>
        /// <returns></returns>
        public BeginUploadResponse BeginUploadToS3()
        {
            // POST with no body to the direct-uploads endpoint; the reply supplies the upload URL,
            // form fields and key.
            var uri =
                $"api/businesses/{_businessId}/direct_uploads";

            using (var restClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(
                        _logger,
                        () => restClient.Post(uri)
                            .WaitForResponseAndDeserializeAsJson<BeginUploadResponse>(_configuration.RequestTimeout),

                        millis => $"TrinityApi:BeginUploadToS3 [Action=Post; Url={uri}; Time={millis}]");
            }
        }

        public EndS3UploadResponse EndUploadToS3(string key, string filename)
        {
            // Posts the key and file name as JSON to the link endpoint and returns the
            // deserialized reply.
            var uri =
                $"api/businesses/{_businessId}/direct_uploads/link";

            using (var restClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(
                    _logger,
                    () => restClient.PostJson(uri,
                            new EndUploadRequest() { Filename = filename, Key = key })
                        .WaitForResponseAndDeserializeAsJson<EndS3UploadResponse>(_configuration.RequestTimeout),

                    millis => $"TrinityApi:EndUploadToS3 [Action=PostJson; Url={uri}; Time={millis}]");
            }
        }

        #endregion

        public string GetUniqueEmail()
        {
            // GetUniqueEmail and RegenerateUniqueEmail use this same mailbox URL; the GET here
            // only reads the current address.
            var uniqueEmailUrl = $"api/businesses/{_businessId}/mailbox";

            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(_logger,
                    () =>
                    {
                        var uniqueEmail = httpClient.Get(uniqueEmailUrl).WaitForResponseAndDeserializeAsJson<UniqueEmailResponse>(_configuration.RequestTimeout);
                        return uniqueEmail.Address;
                    },
                    millis => $"TrinityApi:GetUniqueEmail [Action=Get; Url={uniqueEmailUrl}; Time={millis}]");
            }
        }

        public string RegenerateUniqueEmail()
        {
            var uniqueEmailUrl = $"api/businesses/{_businessId}/mailbox";

            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                return LogAction(_logger,
                    () =>
                    {
                        // The PUT carries an empty string body and, as with the GET above, the
                        // reply is read as UniqueEmailResponse and reduced to its Address.
                        var uniqueEmail = httpClient.Put(uniqueEmailUrl, "").WaitForResponseAndDeserializeAsJson<UniqueEmailResponse>(_configuration.RequestTimeout);
                        return uniqueEmail.Address;
                    },
                    millis => $"TrinityApi:RegenerateUniqueEmail [Action=Put; Url={uniqueEmailUrl}; Time={millis}]");
            }
        }

        private static IHttpRestClient CreateRestClient(ITrinityConfiguration configuration)
        {
            // Every request asks for a JSON media type, and the developer-key header is added only
            // when a key is configured, so a null or empty key sends no such header.
            var headers = new StringDictionary { { "Accept", "application/*+json" } };
            if (!string.IsNullOrEmpty(configuration.ApiDeveloperKey))
            {
                headers.Add("x-trinityapi-key", configuration.ApiDeveloperKey);
            }

            return new HttpRestClient(configuration.ApiBaseUrl, headers, requestTimeout: configuration.RequestTimeout);
        }

        private List<MetadataResponse> ExtendedMetadataCall(IEnumerable<string> trinityBillIdList, bool includeLineItems)
        {
            // Filled concurrently by the bucket tasks, hence a synchronized collection; the list
            // returned follows the order in which tasks added items, which can differ from the
            // input order.
            var metadataResponse = new SynchronizedCollection<MetadataResponse>();
            // Duplicates are dropped first, then each id's position divided by BlockSize picks its
            // group: 51 distinct ids put positions 0-49 in block 0 and position 50 in block 1,
            // giving one list request and one single request. The Select that calls Start runs
            // inside ToArray, so all tasks are already running before WaitAll.
            var calls = trinityBillIdList
                    .Distinct()
                    .Select((id, idx) => new { id, idx })
                    .GroupBy(x => x.idx / BlockSize, x => x.id)
                    .Select(b => b.ToArray())
                    .SelectMany(b => ProcessBucket(b, metadataResponse, includeLineItems))
                    .Select(t => { t.Start(); return t; })
                    .ToArray();

            try
            {
                // Blocks until every bucket task has finished; failures from all tasks arrive
                // together in one AggregateException.
                Task.WaitAll(calls);
            }
            catch (AggregateException e)
            {
                // The whole AggregateException is rethrown if any inner failure is not a
                // RestClientException, or, by the next check, is one whose status is other than
                // 404.
                if (e.InnerExceptions.Any(ie => !(ie is RestClientException)))
                {
                    throw;
                }
                
                // 404 is thrown if some requested bills could not be found in Trinity, so shouldn't be considered an 
                // error (but other exceptions should).
                if (e.InnerExceptions.OfType<RestClientException>().Any(re => re.StatusCode != 404))
                {
                    throw;
                }
            }

            // If only 404s occurred, results from the other buckets are still returned, while a
            // failed bucket adds nothing: a 404 on a 50-id block drops all 50.
            return metadataResponse.ToList();
        }

        private IEnumerable<Task> ProcessBucket(string[] bucket, ICollection<MetadataResponse> metadataResponse, bool includeLineItems)
        {
            // An empty bucket yields no task, one id uses the single-object endpoint, and two or
            // more use the comma-joined list endpoint; tasks are created unstarted and started by
            // the caller.
            switch (bucket.Length)
            {
                case 0:
                    yield break;
                case 1:
                    yield return new Task(() => GetSingleMetadata(bucket.First(), metadataResponse, includeLineItems));
                    break;
                default:
                    yield return new Task(() => GetMultipleMetadata(bucket, metadataResponse, includeLineItems));
                    break;
            }
        }

        private void GetMultipleMetadata(string[] bucket, ICollection<MetadataResponse> metadataResponse, bool includeLineItems)
        {
            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                // Ids are joined with commas into one path segment, such as
                // api/businesses/{id}/bills/a,b,c?include_line_items=false.
                string urlList = string.Format(BillsMetadataUriTemplate, _businessId, string.Join(",", bucket))
                                 + "?include_line_items=" + includeLineItems.ToString().ToLowerInvariant();
                var response = LogAction(_logger,
                    () => httpClient.GetJson<List<MetadataResponse>>(urlList),
                    millis => $"TrinityApi:ExtendedMetadataCall [Action=Get; Url={urlList}; Time={millis}]");

                // Reached only if GetJson did not throw, so a failed block adds nothing.
                metadataResponse.AddRange(response);
            }
        }

        private void GetSingleMetadata(string trinityBillId, ICollection<MetadataResponse> metadataResponse, bool includeLineItems)
        {
            using (var httpClient = CreateRestClientFunc(_configuration))
            {
                // Same template as the list call but with one id, so the reply is read as a single
                // object rather than a list.
                string urlItem = string.Format(BillsMetadataUriTemplate, _businessId, trinityBillId)
                                 + "?include_line_items=" + includeLineItems.ToString().ToLowerInvariant();
                var response = LogAction(_logger,
                    () => httpClient.GetJson<MetadataResponse>(urlItem),
                    millis => $"TrinityApi:ExtendedMetadataCall [Action=Get; Url={urlItem}; Time={millis}]");

                metadataResponse.Add(response);
            }
        }

        /// <summary>
        /// Times and logs one action; the stopwatch exists only when a logger is given, and the
        /// finally block logs even when the action throws, so failed calls still appear with their
        /// duration before the exception propagates.
        /// </summary>
        private static T LogAction<T>(ILogger logger, Func<T> action, LogActionMessage message)
        {
            Stopwatch stopwatch = null;
            if (logger != null)
            {
                stopwatch = new Stopwatch();
                stopwatch.Start();
            }

            try
            {
                return action();
            }
            finally
            {
                if (logger != null)
                {
                    stopwatch.Stop();
                    // The message delegate receives whole milliseconds, such as 350, producing
                    // text like Time=350 in the log line.
                    logger.Information(message(stopwatch.ElapsedMilliseconds));
                }
            }
        }
    }
}
