namespace VALNEVIK.Trinity.SDK.Contracts
{
    /// <summary>
    /// How a bill's document link serves the file: shown in place, or downloaded.
    /// </summary>
    public enum UriType
    {
        Inline,
        Attachment
    }
}
