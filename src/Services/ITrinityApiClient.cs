/*
 * Declares the client's calls on the bills service. An upload takes three steps in order:
 * BeginUploadToS3 gives a storage url, form fields and a key; the caller posts the file there
 * itself; EndUploadToS3 with that key then makes the bill.
 */
using System;
using System.Collections.Generic;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Trinity.SDK.Contracts;

namespace VALNEVIK.Trinity.SDK.Services
{
    /// <summary>
    /// The calls a business makes on the Trinity bills service.
    /// </summary>
    public interface ITrinityApiClient
    {
        List<BillResponse> Bills();

        Tuple<DateTime, List<string>> Bills(DateTime? lastModifiedTime);

        List<MetadataResponse> Metadata(string[] billIds, bool includeLineItems = false);

        bool LinkDocument(string id, AttachmentRelationship relationship);

        bool UnlinkDocument(string id);

        bool DeleteBill(string trinityBillId);

        string GetUri(string trinityBillId, UriType uriType);

        BeginUploadResponse BeginUploadToS3();

        EndS3UploadResponse EndUploadToS3(string key, string filename);

        string GetUniqueEmail();

        string RegenerateUniqueEmail();
    }
}
