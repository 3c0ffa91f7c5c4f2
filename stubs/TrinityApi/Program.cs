// Stands in for the Trinity bills service, which can't be had here: only the routes the SDK calls,
// all state in memory, each business's bills and mailbox kept apart.
using System.Collections.Concurrent;
using System.Text.Json;

TrinityApiStandIn.Start(args).WaitForShutdown();

public static class TrinityApiStandIn
{
    private const string FileFieldName = "file";

    /// <summary>
    /// Builds and starts the service: --urls says where it listens, and with --ApiKey every api/
    /// request must carry that key in x-trinityapi-key.
    /// </summary>
    public static WebApplication Start(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var apiKey = app.Configuration["ApiKey"];
        var storage = new ConcurrentDictionary<string, byte[]>();
        var businesses = new ConcurrentDictionary<string, Business>();
        Business Of(string business) => businesses.GetOrAdd(business, _ => new Business());
        IResult BillNotFound(string id) => Results.NotFound(new { message = $"Bill '{id}' not found" });
        string NewAddress() => $"bills-{Guid.NewGuid():N}@inbox.trinity.test";

        app.Use(async (context, next) =>
        {
            if (apiKey != null && context.Request.Path.StartsWithSegments("/api") && context.Request.Headers["x-trinityapi-key"] != apiKey)
            {
                context.Response.StatusCode = 401;
                return;
            }
            await next();
        });

        // The storage form: fields and the file posted as multipart, kept under the form's key.
        app.MapPost("storage", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files[FileFieldName];
            if (file == null || string.IsNullOrEmpty(form["key"])) return Results.BadRequest(new { message = "A key and a file are needed" });
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            storage[form["key"]!] = bytes.ToArray();
            return Results.StatusCode(int.TryParse(form["success_action_status"], out var status) ? status : 204);
        });
        app.MapGet("storage/{key}", (string key, string disposition, HttpResponse response) =>
        {
            if (!storage.TryGetValue(key, out var bytes)) return Results.NotFound();
            response.Headers.ContentDisposition = disposition;
            return Results.File(bytes, "application/octet-stream");
        });

        var api = app.MapGroup("api/businesses/{business}");
        api.MapPost("direct_uploads", (HttpRequest request) =>
        {
            var key = Guid.NewGuid().ToString("N");
            var fields = new Dictionary<string, string> { ["key"] = key, ["success_action_status"] = "201" };
            return new { url = $"{request.Scheme}://{request.Host}/storage", fields, key, file_field_name = FileFieldName };
        });
        api.MapPost("direct_uploads/link", (string business, UploadLink link) =>
        {
            if (link.Key == null || !storage.ContainsKey(link.Key)) return Results.NotFound(new { message = $"No upload under key '{link.Key}'" });
            var bill = new Bill(link.Key, link.FileName, DateTime.UtcNow);
            var b = Of(business);
            lock (b) b.Bills[bill.Id] = bill;
            return Results.Created($"bills/{bill.Id}", bill);
        });
        api.MapGet("bills", (string business, string? filter, DateTimeOffset? updated_since, HttpResponse response) =>
        {
            var b = Of(business);
            lock (b)
            {
                if (b.Bills.Count > 0) response.Headers.LastModified = b.Bills.Values.Max(x => x.UpdatedAt).ToString("R");
                return b.Bills.Values
                    .Where(x => (filter == null || x.Status == filter) && (updated_since == null || x.UpdatedAt > updated_since.Value.UtcDateTime))
                    .OrderBy(x => x.ReceivedAt).ToList();
            }
        });
        // One id answers an object, ids joined by commas a list; any unknown id answers 404.
        api.MapGet("bills/{ids}", (string business, string ids) =>
        {
            var b = Of(business);
            lock (b)
            {
                var found = ids.Split(',').Select(id => b.Bills.GetValueOrDefault(id)).ToList();
                if (found.Contains(null)) return BillNotFound(ids);
                return ids.Contains(',') ? Results.Ok(found) : Results.Ok(found[0]);
            }
        });
        api.MapPut("bills/{id}/relationships", (string business, string id, string type) =>
        {
            if (type is not ("link" or "unlink")) return Results.BadRequest(new { message = "type is link or unlink" });
            var (from, to) = type == "link" ? ("received", "linked") : ("linked", "received");
            var b = Of(business);
            lock (b)
            {
                if (!b.Bills.TryGetValue(id, out var bill)) return BillNotFound(id);
                if (bill.Status != from) return Results.UnprocessableEntity(new { message = $"Bill cannot transition from '{bill.Status}' to '{to}'" });
                bill.Status = to;
                bill.UpdatedAt = DateTime.UtcNow;
                return Results.Ok(bill);
            }
        });
        api.MapDelete("bills/{id}", (string business, string id) =>
        {
            var b = Of(business);
            lock (b) return b.Bills.Remove(id) ? Results.NoContent() : BillNotFound(id);
        });
        // Redirects to the stored file, served inline or as an attachment under the bill's file name.
        api.MapGet("bills/{id}/url", (string business, string id, string style, HttpRequest request) =>
        {
            var b = Of(business);
            lock (b)
            {
                if (!b.Bills.TryGetValue(id, out var bill)) return BillNotFound(id);
                var disposition = Uri.EscapeDataString($"{style}; filename=\"{bill.FileName}\"");
                return Results.Redirect($"{request.Scheme}://{request.Host}/storage/{bill.DocumentId}?disposition={disposition}");
            }
        });
        api.MapGet("mailbox", (string business) =>
        {
            var b = Of(business);
            lock (b) return new { address = b.Mailbox ??= NewAddress() };
        });
        api.MapPut("mailbox", (string business) =>
        {
            var b = Of(business);
            lock (b) return new { address = b.Mailbox = NewAddress() };
        });

        app.Start();
        return app;
    }

    private class Business
    {
        public Dictionary<string, Bill> Bills { get; } = new();
        public string? Mailbox { get; set; }
    }

    private record UploadLink(string? Key, string? FileName);

    private class Bill(string documentId, string? fileName, DateTime receivedAt)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Status { get; set; } = "received";
        public string DocumentId => documentId;
        public string Source => "upload";
        public string Channel => "direct_upload";
        public DateTime ReceivedAt { get; } = receivedAt;
        public DateTime CreatedAt => ReceivedAt;
        public DateTime UpdatedAt { get; set; } = receivedAt;
        public object OcrData { get; } = new();
        internal string? FileName => fileName;
    }
}
