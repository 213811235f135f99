namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Each block kind has a matching LastBlock variant that marks the final block of the stream.
    /// </summary>
    internal enum DataBlockType
    {
        NoCompression,
        NoCompressionLastBlock,
        FixedHuffman,
        FixedHuffmanLastBlock,
        DynamicHuffman,
        DynamicHuffmanLastBlock
    }
}
