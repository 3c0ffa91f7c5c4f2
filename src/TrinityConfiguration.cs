/*
 * Immutable settings holder whose constructor sets every value and whose setters are private;
 * TrinityApiClient reads the base URL, developer key and timeout from it when it builds each REST
 * client.
 */
using System;

namespace VALNEVIK.Trinity.SDK
{
    public class TrinityConfiguration : ITrinityConfiguration
    {
        public TrinityConfiguration(string apiDeveloperKey, string apiBaseUrl,
            int retryCount, int retryIntervalInMilliseconds, TimeSpan? requestTimeout = null)
        {
            ApiBaseUrl = apiBaseUrl;
            RetryCount = retryCount;
            RetryIntervalInMilliseconds = retryIntervalInMilliseconds;
            RequestTimeout = requestTimeout;
            ApiDeveloperKey = apiDeveloperKey;
        }

        public string ApiDeveloperKey { get; private set; }

        public string ApiBaseUrl { get; private set; }

        public int RetryCount { get; private set; }

        public int RetryIntervalInMilliseconds { get; private set; }

        /// <summary>
        /// Null by default, in which case GetUri waits one minute.
        /// </summary>
        public TimeSpan? RequestTimeout { get; private set; }
    }
}
