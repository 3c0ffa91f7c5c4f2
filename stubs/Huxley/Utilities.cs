// Stand-in for the host program's utilities: collection helpers, logging and attachment entities.
using System;
using System.Collections.Generic;

namespace VALNEVIK.Huxley.Utilities
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    public interface ILogger
    {
        void Information(string message);
    }

    public static class LogManager
    {
        public static ILogger GetCurrentClassLogger() => new StandardErrorLogger();

        private class StandardErrorLogger : ILogger
        {
            public void Information(string message) => Console.Error.WriteLine(message);
        }
    }
}

namespace VALNEVIK.Huxley.API.Entities
{
    public class AttachmentRelationship
    {
    }
}

namespace VALNEVIK.Huxley.ApplicationServices.Attachment
{
    public class UpdateRelationshipRequest
    {
        public List<API.Entities.AttachmentRelationship> Relationships { get; set; }
    }
}
