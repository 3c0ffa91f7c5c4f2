namespace VALNEVIK.Trinity.SDK.Contracts
{
    /// <summary>
    /// The scanned values read from a bill's document (ocr_data).
    /// </summary>
    public class InTrayData
    {
    }
}
