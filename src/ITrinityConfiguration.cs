using System;

namespace VALNEVIK.Trinity.SDK
{
    /// <summary>
    /// The settings <see cref="Services.TrinityApiClient"/> reads to reach the Trinity API.
    /// </summary>
    public interface ITrinityConfiguration
    {
        string ApiDeveloperKey { get; }

        string ApiBaseUrl { get; }

        TimeSpan? RequestTimeout { get; }
    }
}
