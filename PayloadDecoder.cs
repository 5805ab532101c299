using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// Streaming decoder for a deflate-like format with a 4-bit block type: 3 is stored, 7 takes its
/// codes from HuffmanTables.FixedCodes, and 8 reads them from the stream.
/// </summary>
internal sealed class InflateUtil
{
    /// <summary>
    /// Reads source from its current position until the decoder returns 0; destination is neither
    /// flushed nor rewound.
    /// </summary>
    public static void InflateTo(Stream source, Stream destination)
    {
        byte[] buffer = new byte[81920];

        var inflater = new InflateUtil.InflateStream(source);

        int read;

        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Any key not listed yields -1.
    /// </summary>
    internal static int SelectConstant(int key)
    {
        switch (key)
        {
            case 88:
                {
                    return -29;
                }

            case 80:
                {
                    return -26;
                }

            case 84:
                {
                    return -31;
                }

            case 81:
                {
                    return -32;
                }

            case 86:
                {
                    return -22;
                }

            case 85:
                {
                    return -20;
                }

            case 89:
                {
                    return -30;
                }

            case 92:
                {
                    return -24;
                }

            case 95:
                {
                    return -61;
                }

            case 90:
                {
                    return -60;
                }

            case 91:
                {
                    return -64;
                }

            case 94:
                {
                    return -59;
                }

            case 98:
                {
                    return -58;
                }

            default:
                {
                    return -1;
                }
        }
    }

    public sealed class InflateStream
    {
        private BitReader bitReader;
        private HuffmanCodes codes;
        private bool finalBlockRead;
        private int storedRemaining;
        private long blockStartBit;
        private long blockEndBit;
        private bool finished;
        private int pendingLength;
        private bool blockEnded;

        /// <summary>
        /// History for back-references; a match can reach back at most this many bytes.
        /// </summary>
        private SlidingWindow window = new SlidingWindow(32769);
        /// <summary>
        /// -1 means no block is open, so Read fetches a header before decoding more.
        /// </summary>
        private int blockType = -1;
        /// <summary>
        /// Kept in a field so a match split across two Read calls resumes with the same distance.
        /// </summary>
        private int distance = -1;

        public InflateStream(Stream source)
        {
            bitReader = new BitReader(source);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
            {
                return 0;
            }

            int total = 0;

            while (total < count)
            {
                while (blockType < 0 && !finished)
                {
                    finished = !ReadBlockHeader();
                }

                if (finished)
                {
                    break;
                }

                int read = ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    // Zero bytes means the open block is exhausted, so the next pass reads a new
                    // header.
                    blockType = -1;
                }
            }

            return total;
        }

        private bool ReadBlockHeader()
        {
            if (finalBlockRead)
            {
                return false;
            }

            blockStartBit = bitReader.totalBits;
            // After the block flagged final ends, the next header request reports end of data.
            finalBlockRead = bitReader.ReadBits(1) > 0;
            blockType = bitReader.ReadBits(4);

            if (blockType == 3)
            {
                // Stored data starts on a byte boundary; the 16-bit length is kept XORed with
                // 30874.
                bitReader.AlignToByte();
                storedRemaining = bitReader.ReadBits(16) ^ 30874;
                codes = null;
                // Marks the Huffman path as done, so only storedRemaining reaching 0 ends this
                // block.
                blockEnded = true;
            }
            else if (blockType == 7)
            {
                storedRemaining = 0;
                codes = HuffmanTables.FixedCodes;
                blockEnded = false;
            }
            else if (blockType == 8)
            {
                CodeEntry[] literalCodes;
                CodeEntry[] distanceCodes;
                ReadDynamicCodes(bitReader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                codes = HuffmanTables.BuildCodes(literalCodes, distanceCodes);
                blockEnded = false;
            }

            blockEndBit = bitReader.totalBits;
            return true;
        }

        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == 3)
            {
                if (storedRemaining > 0)
                {
                    // Clipped to the caller's space; the rest of the stored block waits for the
                    // next Read.
                    int chunk = Math.Min(count, storedRemaining);
                    bitReader.ReadRaw(buffer, offset, chunk);
                    // Stored bytes enter the window so later blocks can refer back to them.
                    window.AppendBlock(buffer, offset, chunk);
                    storedRemaining -= chunk;
                    offset += chunk;
                }
            }
            else if (!blockEnded)
            {
                // Finish a match left over from the previous call before decoding new symbols.
                if (pendingLength > 0)
                {
                    CopyMatch(buffer, ref offset, ref count);
                }

                while (count > 0)
                {
                    int symbol = DecodeSymbol(bitReader, codes.LiteralTree);
                    // Symbol 256 ends the block; blockEnded stays set, so later calls return 0 and
                    // trigger a new header.
                    blockEnded = symbol == 256;
                    if (blockEnded)
                    {
                        break;
                    }

                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.AppendByte((byte)symbol);
                        count--;
                        continue;
                    }

                    if (symbol <= 285)
                    {
                        int length = ReadLength(bitReader, symbol);
                        distance = ReadDistance(bitReader, codes.DistanceTree);
                        // The whole match length is held here; CopyMatch writes what fits and
                        // leaves the rest pending.
                        pendingLength = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }

            blockEndBit = bitReader.totalBits;
            return offset - start;
        }

        /// <summary>
        /// With distance below length, the match overlaps its own output, so the distance bytes are
        /// repeated. Example: history "AB", distance 2, length 5 gives "ABABA".
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int remaining = Math.Min(pendingLength, count);
            // At most distance bytes exist behind the write point, so no more are fetched.
            byte[] recent = window.GetRecent(distance, Math.Min(remaining, distance));
            count = count - remaining;
            pendingLength -= remaining;

            while (remaining > recent.Length)
            {
                Array.Copy(recent, 0, buffer, offset, recent.Length);
                offset = offset + recent.Length;
                remaining -= recent.Length;
                window.AppendBlock(recent, 0, recent.Length);
            }

            Array.Copy(recent, 0, buffer, offset, remaining);
            offset = offset + remaining;
            window.AppendBlock(recent, 0, remaining);
        }

        /// <summary>
        /// True when all count bytes were skipped; false if the data ended first.
        /// </summary>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;

            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }

            return count <= 0;
        }

        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        private static int DecodeSymbol(BitReader reader, HuffmanTree node)
        {
            while (node != null && !node.IsLeaf)
            {
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            }

            return node.Symbol;
        }

        /// <summary>
        /// Extra bits are added to the base from HuffmanTables.GetLengthBase, least significant bit first.
        /// </summary>
        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            HuffmanTables.GetLengthBase(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }

            return baseLength;
        }

        private static int ReadDistance(BitReader reader, HuffmanTree tree)
        {
            int code = DecodeSymbol(reader, tree);
            int baseDistance = HuffmanTables.DistanceBases[code];
            int extraBits = HuffmanTables.DistanceExtraBits[code];

            if (extraBits <= 0)
            {
                return baseDistance;
            }

            return baseDistance + reader.ReadBits(extraBits);
        }

        private void ReadDynamicCodes(BitReader reader, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes)
        {
            // 5 bits plus 257 gives 257 to 288 literal/length codes, 5 bits plus 1 gives 1 to 32
            // distance codes, and 4 bits plus 4 gives 4 to 19 code-length codes.
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = HuffmanTables.CodeLengthOrder;
            int[] codeLengthLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
            {
                // Entries past codeLengthCount stay 0.
                codeLengthLengths[order[i]] = reader.ReadBits(3);
            }

            HuffmanTree codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CodesFromLengths(codeLengthLengths));
            // Literal and distance lengths form one run, so a repeat code can cross from one part
            // into the other; they are split afterwards.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new CodeEntry[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].length = lengths[i];
            }

            HuffmanTables.AssignCodes(literalCodes);

            distanceCodes = new CodeEntry[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].length = lengths[i + literalCount];
            }

            HuffmanTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// 16 repeats the previous length 3 to 6 times; 17 gives 3 to 10 zeros and 18 gives 11 to
        /// 138. The zeros come from the array's default. The -1 offsets make up for the index++
        /// below. Example: index 10 and symbol 17 with extra bits 2 leave positions 10 to 14 at 0,
        /// and the next write goes to 15.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanTree tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;

            while (index < count)
            {
                int symbol = DecodeSymbol(reader, tree);

                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }

                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    index += zeros - 1;
                }

                index++;
            }

            return lengths;
        }
    }

    /// <summary>
    /// Bits come from the low end of each byte first.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;
        private int bitPosition;
        private int bitCount;
        private Stream stream;

        internal long totalBits;

        internal BitReader(Stream source)
        {
            stream = source;
        }

        internal int ReadBits(int count)
        {
            // Counts bits handed out, not bytes fetched.
            totalBits += count;
            for (int missing = count - (bitCount - bitPosition); missing > 0; missing -= 8)
            {
                // At end of stream ReadByte gives -1, and the checked cast throws
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
            }

            // The largest request in this file is 16 bits.
            int value = (int)(bitBuffer >> bitPosition) & ((1 << count) - 1);
            bitPosition += count;

            if (bitCount == bitPosition)
            {
                bitCount = bitPosition = 0;
                bitBuffer = 0;
                return value;
            }
            else if (bitPosition >= 8)
            {
                // Drops whole consumed bytes so the 32-bit buffer keeps room for the next fetch.
                bitBuffer >>= bitPosition;
                bitCount -= bitPosition;
                bitPosition = 0;
            }

            return value;
        }

        /// <summary>
        /// Fetches stop once enough bits are buffered, so fewer than 8 unread bits remain, all from
        /// the last byte. Dropping them moves to the next byte boundary.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitPosition)
            {
                totalBits += bitCount - bitPosition;
            }

            bitCount = bitPosition = 0;
            bitBuffer = 0;
        }

        /// <summary>
        /// Bypasses the bit buffer, so it is only valid right after AlignToByte.
        /// </summary>
        internal void ReadRaw(byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);
            totalBits += read << 3;
        }
    }

    /// <summary>
    /// Circular buffer of the last size bytes; position is the next write index.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] buffer;
        private int position;
        internal int size;

        internal long totalWritten;

        internal SlidingWindow(int windowSize)
        {
            size = windowSize;
            buffer = new byte[windowSize];
        }

        internal void AppendByte(byte value)
        {
            buffer[position++] = value;
            if (position >= size)
            {
                position = 0;
            }

            totalWritten++;
        }

        internal void AppendBlock(byte[] data, int offset, int count)
        {
            totalWritten += count;

            // Only the last size bytes of a block that large matter.
            if (count >= size)
            {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                position = 0;
                return;
            }

            // Example: size 10, position 8, count 5 writes 2 bytes at 8 and 9 and 3 at 0 to 2,
            // leaving position at 3.
            if (position + count > size)
            {
                int firstPart = size - position;
                Array.Copy(data, offset, buffer, position, firstPart);
                int secondPart = position + count - size;
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                position = secondPart;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == size)
            {
                position = 0;
            }
        }

        /// <summary>
        /// back counts from the write position, with 1 as the newest byte. CopyMatch keeps count at
        /// or below back.
        /// </summary>
        internal byte[] GetRecent(int back, int count)
        {
            byte[] result = new byte[count];

            if (position >= back)
            {
                Array.Copy(buffer, position - back, result, 0, count);
                return result;
            }

            // Example: size 10, position 2, back 5, count 4 gives tail 3, so the result is buffer
            // 7 to 9 followed by buffer 0.
            int tail = back - position;

            if (tail >= count)
            {
                Array.Copy(buffer, size - tail, result, 0, count);
                return result;
            }

            Array.Copy(buffer, size - tail, result, 0, tail);
            Array.Copy(buffer, 0, result, tail, count - tail);
            return result;
        }
    }
}

/// <summary>
/// Input layout: a uint16 header length, the header, a byte mask length, the mask, then the payload
/// to the end of the stream.
/// </summary>
internal class PayloadDecoder
{
    public static Stream DecodeStream(Stream source)
    {
        var reader = new BinaryReader(source);

        int headerLength = reader.ReadUInt16();
        byte[] header = new byte[headerLength];
        reader.Read(header, 0, headerLength);
        int maskLength = reader.ReadByte();
        byte[] mask = new byte[maskLength];
        reader.Read(mask, 0, mask.Length);

        // A non-empty header needs a non-empty mask, or the modulo throws DivideByZeroException.
        for (int i = 0; i < headerLength; i++)
        {
            header[i] = (byte)(header[i] ^ mask[i % maskLength]);
        }

        byte flags = 0;
        SymmetricAlgorithm algorithm = null;

        // The header is a length-prefixed string (skipped), flags, algorithm code, key source, key
        // length and key bytes.
        using (var headerReader = new BinaryReader(new MemoryStream(header, false)))
        {
            headerReader.ReadString();
            flags = headerReader.ReadByte();
            byte algorithmCode = headerReader.ReadByte();
            byte keySource = headerReader.ReadByte();
            int keyLength = headerReader.ReadByte();
            byte[] key = new byte[keyLength];
            headerReader.Read(key, 0, keyLength);

            // From 64 upward the key is cut from the public key at keySource + 12. Example:
            // keySource 64 and keyLength 16 take bytes 76 to 91.
            if (keySource < 64)
            {
                headerReader.Read(key, 0, keyLength);
            }
            else
            {
                byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                if (publicKey == null)
                {
                    throw new InvalidOperationException();
                }

                Buffer.BlockCopy(publicKey, keySource + 12, key, 0, keyLength);
            }

            algorithm = CreateAlgorithm(algorithmCode);
            // The mask doubles as the IV, so its length must match the algorithm's block size, or
            // the setter throws CryptographicException.
            algorithm.IV = mask;
            algorithm.Key = key;
        }

        var output = new MemoryStream();

        // Bit 2 means encrypted and bit 1 compressed. Without bit 2, data is inflated only when
        // flags is exactly 1; any other value is copied unchanged.
        if ((flags & 2) != 0)
        {
            // Disposing the CryptoStream also disposes the source stream.
            using (var decrypted = new CryptoStream(reader.BaseStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
            {
                CopyAll(decrypted, output);
            }

            if ((flags & 1) != 0)
            {
                output.Position = 0;
                var inflated = new MemoryStream();
                InflateUtil.InflateTo(output, inflated);
                output = inflated;
            }
        }
        else if (flags == 1)
        {
            InflateUtil.InflateTo(reader.BaseStream, output);
        }
        else
        {
            CopyAll(reader.BaseStream, output);
        }

        // Rewound so the caller reads from the start.
        output.Position = 0;
        return output;
    }

    public static SymmetricAlgorithm CreateAlgorithm(byte code)
    {
        switch (code)
        {
            case 1:
            {
                return DES.Create();
            }

            case 2:
            {
                return Aes.Create();
            }

            case 3:
            {
                return TripleDES.Create();
            }

            case 4:
            {
                return Rijndael.Create();
            }

            case 5:
            {
                return RC2.Create();
            }

            case 6:
            {
                return new XorCipher();
            }

            default:
            {
                throw new NotSupportedException($"Not supported encryption code {code}");
            }
        }
    }

    public static void CopyAll(Stream source, Stream destination)
    {
        var buffer = new byte[4096];
        while (true)
        {
            var read = source.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }

            destination.Write(buffer, 0, read);
        }
    }
}

/// <summary>
/// Stream byte n is XORed with Key[IV[n % 16] % 16]. The same transform both encrypts and decrypts.
/// </summary>
internal sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform
{
    public XorCipher()
    {
        // Only 128-bit sizes are legal, so the Key and IV setters accept nothing but 16 bytes.
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        KeySize = 128;
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        rgbKey.CopyTo(this.Key, 0);
        rgbIV.CopyTo(this.IV, 0);
        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        rgbKey.CopyTo(this.Key, 0);
        rgbIV.CopyTo(this.IV, 0);
        return this;
    }

    public override void GenerateIV()
    {
        byte[] iv = new byte[16];
        RandomNumberGenerator.Fill(iv);
        this.IV = iv;
    }

    public override void GenerateKey()
    {
        byte[] key = new byte[16];
        RandomNumberGenerator.Fill(key);
        this.Key = key;
    }

    /// <summary>
    /// i restarts on every call. CryptoStream feeds multiples of InputBlockSize, so with a 16-byte
    /// IV the pattern lines up across calls.
    /// </summary>
    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        int keyLength = this.Key.Length;
        int ivLength = this.IV.Length;

        for (int i = 0; i < inputCount; i++)
        {
            int ivByte = this.IV[i % ivLength];
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ this.Key[ivByte % keyLength]);
        }

        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] output = new byte[inputCount];
        this.TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    /// <summary>
    /// No state is kept between calls, so one instance serves the whole stream.
    /// </summary>
    public bool CanReuseTransform => true;
    public bool CanTransformMultipleBlocks => true;
    public int InputBlockSize => 16;

    public int OutputBlockSize => 16;

}
