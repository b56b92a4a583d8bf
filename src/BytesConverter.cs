static class BytesConverter
{
    /// <summary>
    /// Each character's low byte, in order.
    /// </summary>
    public static byte[] FromString(string text) => text.Select(c => (byte)c).ToArray();
}
