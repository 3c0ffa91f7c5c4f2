// Uploads the files given to the Trinity service at the base URL given, then makes each of the
// library's calls once and prints the service's answer.
using Newtonsoft.Json;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Trinity.SDK;
using VALNEVIK.Trinity.SDK.Contracts;
using VALNEVIK.Trinity.SDK.Services;

// Needs a base url and at least one file; without them it prints the usage and exits with 1. So at
// least one upload runs before ids[0] is read.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <base url> <file>...");
    return 1;
}

// The developer key comes from TRINITY_API_KEY and is null when that is unset.
var configuration = new TrinityConfiguration(Environment.GetEnvironmentVariable("TRINITY_API_KEY"), args[0], 0, 0, TimeSpan.FromSeconds(30));
ITrinityApiClient client = new TrinityApiClient(configuration, Guid.NewGuid());
// Taken before any upload, so Bills(beforeUploads) below reports the bills this run made.
var beforeUploads = DateTime.UtcNow;
// The files go to the storage url directly over this HttpClient, not through the SDK client.
using var storage = new HttpClient();

foreach (var path in args.Skip(1))
{
    var upload = client.BeginUploadToS3();
    // The form fields go under their JSON names, as the storage expects them.
    var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(upload.Fields));
    var form = new MultipartFormDataContent();
    // Null values are skipped, since StringContent throws on a null string.
    foreach (var field in fields.Where(f => f.Value != null))
    {
        form.Add(new StringContent(field.Value), field.Key);
    }
    // The file part goes after every field; S3 form uploads read fields only up to the file.
    form.Add(new ByteArrayContent(File.ReadAllBytes(path)), upload.FileFieldKey, Path.GetFileName(path));
    // Blocks on the post and throws on any status outside 2xx, which ends the run before
    // EndUploadToS3.
    storage.PostAsync(upload.Url, form).Result.EnsureSuccessStatusCode();
    var bill = client.EndUploadToS3(upload.Key, Path.GetFileName(path));
    Console.WriteLine($"Uploaded {Path.GetFileName(path)} under key {upload.Key}: bill {bill.Id}, {bill.Status}, received {bill.ReceivedOn:u}");
}

var bills = client.Bills();
Console.WriteLine($"Bills(): {string.Join(", ", bills.Select(b => $"{b.Id} ({b.Status})"))}");
var changed = client.Bills(beforeUploads);
Console.WriteLine($"Bills({beforeUploads:u}): last modified {changed.Item1:u}, ids {string.Join(", ", changed.Item2)}");
var ids = bills.Select(b => b.Id).ToArray();
Console.WriteLine($"Metadata(): {string.Join(", ", client.Metadata(ids).Select(m => $"{m.Id} ({m.Status}, document {m.DocumentId})"))}");
Console.WriteLine($"GetUri({ids[0]}, Inline): {client.GetUri(ids[0], UriType.Inline)}");
// Linking and then unlinking leaves ids[0] received again. With one file, ids[0] and ids[^1] are
// the same bill, deleted below.
Console.WriteLine($"LinkDocument({ids[0]}): {client.LinkDocument(ids[0], new AttachmentRelationship())}");
Console.WriteLine($"UnlinkDocument({ids[0]}): {client.UnlinkDocument(ids[0])}");
Console.WriteLine($"GetUniqueEmail(): {client.GetUniqueEmail()}");
Console.WriteLine($"RegenerateUniqueEmail(): {client.RegenerateUniqueEmail()}");
Console.WriteLine($"DeleteBill({ids[^1]}): {client.DeleteBill(ids[^1])}");
Console.WriteLine($"Bills() after it: {string.Join(", ", client.Bills().Select(b => b.Id))}");
return 0;
