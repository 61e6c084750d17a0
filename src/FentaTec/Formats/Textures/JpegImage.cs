using System.Buffers.Binary;
using FentaTec.Core.Graphics;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Decoding of JPEG pictures into textures: detected by their
/// start-of-image marker, drawn by this implementation of the Huffman
/// and frequency-domain process.
/// </summary>
public static class JpegImage
{
    /// <summary>What a JPEG begins with: the start-of-image marker.</summary>
    /// <param name="data">The compressed stream.</param>
    public static bool IsJpeg(ReadOnlySpan<byte> data) =>
        data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>Decodes a baseline, extended or progressive image of eight-bit samples.</summary>
    /// <param name="data">The compressed stream.</param>
    public static TextureImage Read(ReadOnlySpan<byte> data)
    {
        return new Decoder(data).Decode();
    }

    /// <summary>
    /// For each coefficient in the order the stream sends them, the
    /// position it occupies in a block stored row by row.
    /// </summary>
    internal static ReadOnlySpan<byte> ZigZag => new byte[]
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26,
        33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57,
        50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31,
        39, 46, 53, 60, 61, 54, 47, 55, 62, 63
    };

    /// <summary>
    /// The cosine of every bracket the transform ever takes, tabulated
    /// once so decoding does not evaluate the function for each of the
    /// pixels it reconstructs.
    /// </summary>
    private static readonly float[] Cosine = BuildCosine();

    /// <summary>
    /// Entry u*8+x holds cos((2u+1)xπ/16). The transform reads it as Cosine[x*8+u], pixel position
    /// x and frequency u, the same value as the usual cos((2x+1)uπ/16).
    /// </summary>
    private static float[] BuildCosine()
    {
        var table = new float[64];

        for (var u = 0; u < 8; u++)
        {
            for (var x = 0; x < 8; x++)
            {
                // Row 0 is all ones, and row u=1 at x=1 is cos(3π/16), about 0.831.
                table[u * 8 + x] = MathF.Cos((2 * u + 1) * x * MathF.PI / 16);
            }
        }

        return table;
    }

    /// <summary>One colour plane of the frame, at its own sampling rate.</summary>
    private sealed class Component
    {
        /// <summary>The frame's name for it, matched by a scan when one names it.</summary>
        public int Id;

        /// <summary>The component's horizontal and vertical sampling factors.</summary>
        public int H = 1, V = 1;

        /// <summary>The quantisation table the frame names for it.</summary>
        public int QuantTable;

        /// <summary>The Huffman table its difference codes decode through, as the last scan named.</summary>
        public int DcTable;

        /// <summary>The Huffman table its runs and magnitudes decode through, as the last scan named.</summary>
        public int AcTable;

        /// <summary>What a difference decodes onto, kept from block to block.</summary>
        public int Predictor;

        /// <summary>The component's blocks to a line of the picture.</summary>
        public int BlocksPerLine;

        /// <summary>The component's blocks to a column of the picture.</summary>
        public int BlocksPerColumn;

        /// <summary>
        /// Its frequency coefficients so far: the progressive case
        /// returns to earlier blocks, so the decoded blocks stay and are
        /// refined rather than thrown away after each one.
        /// </summary>
        public short[] Coefficients = Array.Empty<short>();

        /// <summary>The component's planes after the inverse transform, sample by sample.</summary>
        public byte[] Pixels = Array.Empty<byte>();
    }

    /// <summary>
    /// A table from the codes present and the symbols they decode onto:
    /// shorter codes to the symbols listed first, which is the order the
    /// frame lists them in.
    /// </summary>
    private sealed class HuffmanTable
    {
        private readonly byte[] _values;
        /// <summary>
        /// Indexed by code length from 1 to 16; slot 0 is never used.
        /// </summary>
        private readonly int[] _minCode = new int[17];
        private readonly int[] _maxCode = new int[17];
        private readonly int[] _valuePointer = new int[17];

        /// <summary>Builds the table from the counts the frame lists for each length.</summary>
        /// <param name="counts">How many codes there are of each length up to sixteen bits.</param>
        /// <param name="values">The symbols, shorter codes first.</param>
        public HuffmanTable(ReadOnlySpan<byte> counts, byte[] values)
        {
            _values = values;

            var code = 0;
            var symbol = 0;

            // Canonical codes: each length's first code is one past the last code of the length
            // before, shifted left by one. With counts of 0 at length 1 and 2 at length 2, the
            // codes are 00 and 01, and length 3 starts at 100.
            for (var length = 1; length <= 16; length++)
            {
                _valuePointer[length] = symbol;
                _minCode[length] = code;
                code += counts[length - 1];
                symbol += counts[length - 1];
                // With -1 marking an empty length, Decode reads on to the next bit instead of
                // matching at that length.
                _maxCode[length] = counts[length - 1] == 0 ? -1 : code - 1;
                code <<= 1;
            }
        }

        /// <summary>Decodes one symbol, reading a bit at a time until a code is reached.</summary>
        /// <param name="bits">What the symbol is read from.</param>
        public int Decode(BitReader bits)
        {
            var code = 0;

            for (var length = 1; length <= 16; length++)
            {
                // The code grows most significant bit first, so a code read so far compares
                // directly against the minimum and maximum for its length.
                code = (code << 1) | bits.ReadBit();

                if (_maxCode[length] >= 0 && code <= _maxCode[length])
                {
                    // A code's symbol sits as far past the length's first symbol as the code sits
                    // past the length's first code.
                    var index = _valuePointer[length] + code - _minCode[length];

                    // Counts can claim more symbols than the segment carried, so the index is
                    // checked before it is read.
                    if (index < 0 || index >= _values.Length)
                    {
                        throw new TextureFormatException(
                            "A JPEG Huffman code resolved outside its table.");
                    }

                    return _values[index];
                }
            }

            throw new TextureFormatException(
                "A JPEG Huffman code is longer than sixteen bits.");
        }
    }

    /// <summary>
    /// Bits off a stream, with the stuffing removed and a restart where
    /// the picture says one sits.
    /// </summary>
    private sealed class BitReader
    {
        private readonly ReadOnlyMemory<byte> _data;
        private int _position;
        private int _bits;
        private int _count;

        public BitReader(ReadOnlyMemory<byte> data, int offset)
        {
            _data = data;
            _position = offset;
        }

        /// <summary>Where the reading stands, in the bytes that held it.</summary>
        public int Position => _position;

        /// <summary>One bit, or zero once the entropy-coded data has run out.</summary>
        public int ReadBit()
        {
            // Bytes are loaded only once the last one is used up. A byte held back at a marker is
            // read again on the next call, so every later call also returns zero.
            if (_count == 0)
            {
                var data = _data.Span;

                if (_position >= data.Length)
                {
                    return 0;
                }

                var value = data[_position++];

                // A stuffed zero after an FF byte: the FF is data,
                // not the start of a marker.
                if (value == 0xFF)
                {
                    // At the very end of the stream, the FF is treated as the end-of-image marker.
                    var next = _position < data.Length ? data[_position] : 0xD9;

                    if (next == 0x00)
                    {
                        _position++;
                    }
                    else
                    {
                        // A marker: the data ended. Hold onto it so the
                        // caller sees where it sat, and it stops advancing.
                        _position--;
                        return 0;
                    }
                }

                _bits = value;
                _count = 8;
            }

            _count--;
            return (_bits >> _count) & 1;
        }

        /// <summary>As many bits as asked for, the first read the most significant.</summary>
        public int ReadBits(int length)
        {
            var value = 0;

            for (var i = 0; i < length; i++)
            {
                value = (value << 1) | ReadBit();
            }

            return value;
        }

        /// <summary>
        /// Steps over the marker a restart sits at and forgets the bits
        /// left over from the byte before it, so the data after the
        /// restart is read where it begins.
        /// </summary>
        public void Restart()
        {
            // Dropping the leftover bits is required: data after a restart begins on a byte
            // boundary.
            _count = 0;

            var data = _data.Span;

            // Searching forward, not expecting the marker at once, copes with padding or a reader
            // stopped early. If no restart marker is found, the position ends at the last byte.
            while (_position + 1 < data.Length)
            {
                if (data[_position] == 0xFF &&
                    data[_position + 1] >= 0xD0 && data[_position + 1] <= 0xD7)
                {
                    _position += 2;
                    return;
                }

                _position++;
            }
        }
    }

    /// <summary>
    /// One decoding: a frame fixes the picture, the tables arrive between
    /// it and the scans that use them, and the planes come out once the
    /// data ends.
    /// </summary>
    private ref struct Decoder
    {
        private readonly ReadOnlySpan<byte> _data;
        private readonly ushort[][] _quant;
        private readonly HuffmanTable?[] _dc;
        private readonly HuffmanTable?[] _ac;
        private Component[] _components;
        private int _width, _height;
        private int _maxH, _maxV;
        private int _mcusPerLine, _mcusPerColumn;
        private int _restartInterval;
        private bool _progressive;
        private int _eobRun;

        public Decoder(ReadOnlySpan<byte> data)
        {
            _data = data;
            _quant = new ushort[4][];
            _dc = new HuffmanTable[4];
            _ac = new HuffmanTable[4];
            _components = Array.Empty<Component>();
            _maxH = 1;
            _maxV = 1;
        }

        /// <summary>Walks the stream's markers, then reconstructs the picture from what they described.</summary>
        public TextureImage Decode()
        {
            // Checked again here because Read does not check it before decoding.
            if (!JpegImage.IsJpeg(_data))
            {
                throw new TextureFormatException("A JPEG must begin with FF D8.");
            }

            var offset = 2;

            // Bytes between segments that are not FF are skipped one at a time until a marker
            // turns up.
            while (offset + 1 < _data.Length)
            {
                if (_data[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }

                var marker = _data[offset + 1];
                offset += 2;

                // The standalone markers carry no length: the start and
                // end of the image, and the restarts between scan data.
                if (marker == 0x01 || marker == 0xD8 ||
                    (marker >= 0xD0 && marker <= 0xD7))
                {
                    continue;
                }

                // Either end-of-image, or no room left for a length, ends the walk. Whatever has
                // been decoded so far is then finished.
                if (marker == 0xD9 || offset + 2 > _data.Length)
                {
                    break;
                }

                // The length counts its own two bytes, so anything under 2 cannot be valid.
                var length = BinaryPrimitives.ReadUInt16BigEndian(_data[offset..]);

                if (length < 2 || offset + length > _data.Length)
                {
                    throw new TextureFormatException(
                        $"A JPEG segment at {offset} declares {length} bytes it does not have.");
                }

                var segment = _data.Slice(offset + 2, length - 2);

                switch (marker)
                {
                    case 0xDB:
                        ReadQuantisationTables(segment);
                        break;

                    case 0xC4:
                        ReadHuffmanTables(segment);
                        break;

                    case 0xDD:
                        // Zero turns restarts off. DecodeScan tests for a positive interval.
                        _restartInterval = BinaryPrimitives.ReadUInt16BigEndian(segment);
                        break;

                    case 0xC0 or 0xC1:
                        ReadFrame(segment, false);
                        break;

                    case 0xC2:
                        ReadFrame(segment, true);
                        break;

                    case 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF:
                        throw new TextureFormatException(
                            $"A JPEG of type FF{marker:X2} — lossless, hierarchical or arithmetic — is not one this reader handles.");

                    case 0xDA:
                        // Returns the offset of the next marker. Adding length afterwards would
                        // skip it, so the loop continues from there instead.
                        offset = ReadScan(segment, offset + length);
                        // The scan's own reading moved past its data:
                        // continue from the marker it ended at.
                        continue;
                }

                // Segments with no case here, such as application and comment data, are stepped
                // over by their length.
                offset += length;
            }

            return Finish();
        }

        /// <summary>Eight-bit precision puts one byte per entry, sixteen-bit two.</summary>
        private void ReadQuantisationTables(ReadOnlySpan<byte> segment)
        {
            var position = 0;

            while (position < segment.Length)
            {
                // Upper nibble: 0 means eight-bit entries, anything else means sixteen-bit.
                var precision = segment[position] >> 4;
                var identity = segment[position] & 0x0F;
                position++;

                if (identity >= 4)
                {
                    throw new TextureFormatException(
                        $"A JPEG names quantisation table {identity}.");
                }

                var table = new ushort[64];

                for (var i = 0; i < 64; i++)
                {
                    // The table is given in the order it is written in,
                    // read here in the frequency order the block is.
                    table[JpegImage.ZigZag[i]] = precision == 0
                        ? segment[position + i]
                        : BinaryPrimitives.ReadUInt16BigEndian(segment[(position + i * 2)..]);
                }

                position += precision == 0 ? 64 : 128;
                _quant[identity] = table;
            }
        }

        /// <summary>
        /// How many codes there are of each length, then the symbols the
        /// codes decode onto, shorter codes first.
        /// </summary>
        private void ReadHuffmanTables(ReadOnlySpan<byte> segment)
        {
            var position = 0;

            while (position < segment.Length)
            {
                // The upper nibble is the table class: 0 for DC, anything else for AC.
                var identity = segment[position] >> 4;
                var sink = segment[position] & 0x0F;
                position++;

                if (sink >= 4)
                {
                    throw new TextureFormatException($"A JPEG names Huffman table {sink}.");
                }

                var counts = segment.Slice(position, 16);
                position += 16;

                var total = 0;

                foreach (var count in counts)
                {
                    total += count;
                }

                // The total can be as large as 16 × 255. Slice throws if the segment is shorter
                // than that.
                var values = segment.Slice(position, total).ToArray();
                position += total;

                var table = new HuffmanTable(counts, values);

                if (identity == 0)
                {
                    _dc[sink] = table;
                }
                else
                {
                    _ac[sink] = table;
                }
            }
        }

        /// <summary>Reads the frame's declaration: its sampling, the quantisation each plane uses.</summary>
        /// <param name="segment">The declaration, past its own length bytes.</param>
        /// <param name="progressive">Whether the frame is the progressive kind.</param>
        private void ReadFrame(ReadOnlySpan<byte> segment, bool progressive)
        {
            if (segment[0] != 8)
            {
                throw new TextureFormatException(
                    $"A JPEG of {segment[0]}-bit samples is not one this reader handles.");
            }

            _progressive = progressive;
            // Height is stored before width.
            _height = BinaryPrimitives.ReadUInt16BigEndian(segment[1..]);
            _width = BinaryPrimitives.ReadUInt16BigEndian(segment[3..]);

            if (_width <= 0 || _height <= 0)
            {
                throw new TextureFormatException($"A JPEG is {_width}x{_height}.");
            }

            var count = segment[5];
            _components = new Component[count];

            for (var i = 0; i < count; i++)
            {
                var spec = segment.Slice(6 + i * 3, 3);

                var component = new Component
                {
                    Id = spec[0],
                    H = spec[1] >> 4,
                    V = spec[1] & 0x0F,
                    QuantTable = spec[2]
                };

                if (component.H < 1 || component.H > 4 || component.V < 1 || component.V > 4)
                {
                    throw new TextureFormatException(
                        $"A JPEG component samples at {component.H}x{component.V}.");
                }

                if (component.QuantTable >= 4)
                {
                    throw new TextureFormatException(
                        $"A JPEG component names quantisation table {component.QuantTable}.");
                }

                _components[i] = component;
                _maxH = Math.Max(_maxH, component.H);
                _maxV = Math.Max(_maxV, component.V);
            }

            // Rounded up to whole MCUs. For example, width 100 with _maxH 2 gives (100+15)/16 = 7
            // MCUs of 16 pixels.
            _mcusPerLine = (_width + 8 * _maxH - 1) / (8 * _maxH);
            _mcusPerColumn = (_height + 8 * _maxV - 1) / (8 * _maxV);

            foreach (var component in _components)
            {
                // Each plane holds whole MCUs, padding included, so interleaved scans never index
                // past the store.
                component.BlocksPerLine = _mcusPerLine * component.H;
                component.BlocksPerColumn = _mcusPerColumn * component.V;
                component.Coefficients = new short[
                    component.BlocksPerLine * component.BlocksPerColumn * 64];
            }
        }

        /// <summary>
        /// Reads which planes a scan covers and which tables its
        /// coefficients decode through, then the entropy-coded data that
        /// follows the header.
        /// </summary>
        /// <param name="segment">The scan header, past its own length bytes.</param>
        /// <param name="dataStart">Where the entropy-coded data begins.</param>
        /// <returns>Where that data ended and the next marker begins.</returns>
        private int ReadScan(ReadOnlySpan<byte> segment, int dataStart)
        {
            if (_components.Length == 0)
            {
                throw new TextureFormatException("A JPEG scan arrived before its frame.");
            }

            var selected = segment[0];
            // The scan gets its own array of the frame's Component objects. Setting their tables
            // here therefore also changes them for Finish and for later scans.
            var scan = new Component[selected];

            for (var i = 0; i < selected; i++)
            {
                var id = segment[1 + i * 2];
                var tables = segment[2 + i * 2];

                var component = Array.Find(_components, c => c.Id == id)
                    ?? throw new TextureFormatException(
                        $"A JPEG scan names component {id}, which its frame does not.");

                if ((tables >> 4) >= 4 || (tables & 0x0F) >= 4)
                {
                    throw new TextureFormatException(
                        $"A JPEG scan names Huffman tables {tables >> 4} and {tables & 0x0F}.");
                }

                component.DcTable = tables >> 4;
                component.AcTable = tables & 0x0F;
                scan[i] = component;
            }

            var spectralStart = segment[1 + selected * 2];
            var spectralEnd = segment[2 + selected * 2];
            var successive = segment[3 + selected * 2];
            var high = successive >> 4;
            var low = successive & 0x0F;

            // The span is copied into an array because BitReader is a class and cannot hold a
            // span. The copy is made once per scan.
            var bits = new BitReader(_data.ToArray(), dataStart);
            // An end-of-band run and the DC predictors never carry over from one scan to the next.
            _eobRun = 0;

            foreach (var component in scan)
            {
                component.Predictor = 0;
            }

            DecodeScan(bits, scan, spectralStart, spectralEnd, high, low);

            // The next marker: the scan data ran until an FF that is
            // neither stuffing nor a restart.
            for (var i = Math.Max(bits.Position, dataStart); i + 1 < _data.Length; i++)
            {
                if (_data[i] == 0xFF && _data[i + 1] != 0x00 &&
                    !(_data[i + 1] >= 0xD0 && _data[i + 1] <= 0xD7))
                {
                    return i;
                }
            }

            return _data.Length;
        }

        /// <summary>
        /// Walks a scan's blocks in the order the format fixes, each
        /// decoded from the entropy-coded data into what earlier scans
        /// left there.
        /// </summary>
        private void DecodeScan(BitReader bits, Component[] scan,
            int spectralStart, int spectralEnd, int high, int low)
        {
            // A scan of one component walks that plane's own blocks in
            // raster order; a scan of several walks the sampling grid.
            var interleaved = scan.Length != 1;

            // A lone component covers only the blocks its samples reach,
            // not the padding the sampling grid adds.
            var lineBlocks = interleaved ? 0 : ((_width * scan[0].H + _maxH - 1) / _maxH + 7) / 8;
            // Width 100 with H 1 against _maxH 2 gives 50 samples, so (50+7)/8 = 7 blocks, while
            // the store has 7×1 MCUs... per line, here equal.
            var columnBlocks = interleaved ? 0 : ((_height * scan[0].V + _maxV - 1) / _maxV + 7) / 8;
            var total = interleaved
                ? _mcusPerLine * _mcusPerColumn
                : lineBlocks * columnBlocks;

            var countToRestart = 0;

            for (var rect = 0; rect < total; rect++)
            {
                // A restart falls before every interval-th unit, never before the first one.
                if (_restartInterval > 0 && countToRestart == _restartInterval)
                {
                    bits.Restart();
                    countToRestart = 0;
                    // Restarts clear both the end-of-band run and the predictors, matching the
                    // encoder's reset.
                    _eobRun = 0;

                    foreach (var component in scan)
                    {
                        component.Predictor = 0;
                    }
                }

                countToRestart++;

                if (!interleaved)
                {
                    var component = scan[0];
                    // A lone plane's raster order uses its own block count, but the store's line
                    // is BlocksPerLine. The row and column are mapped separately for that reason.
                    var blockRow = rect / lineBlocks;
                    var blockCol = rect % lineBlocks;

                    DecodeBlock(bits, component, blockRow * component.BlocksPerLine + blockCol,
                                spectralStart, spectralEnd, high, low);
                    continue;
                }

                var mcuRow = rect / _mcusPerLine;
                var mcuCol = rect % _mcusPerLine;

                foreach (var component in scan)
                {
                    // Inside an MCU, each component sends its V×H blocks row by row, in the order
                    // the scan lists the components.
                    for (var v = 0; v < component.V; v++)
                    {
                        for (var h = 0; h < component.H; h++)
                        {
                            var blockRow = mcuRow * component.V + v;
                            var blockCol = mcuCol * component.H + h;

                            DecodeBlock(bits, component,
                                        blockRow * component.BlocksPerLine + blockCol,
                                        spectralStart, spectralEnd, high, low);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one block's run of coefficients through its tables, writing
        /// the values into that block of the component's store.
        /// The frame's kind chooses how the coefficients read: the coder spells
        /// runs out of differences and values in the baseline frame, the
        /// progressive one spreads a block across several scans.
        /// </summary>
        private void DecodeBlock(BitReader bits, Component component,
            int block, int spectralStart, int spectralEnd, int high, int low)
        {
            // Blocks outside the store are dropped without reading anything. Any bits they carried
            // are not consumed.
            if (block < 0 || block * 64 + 64 > component.Coefficients.Length)
            {
                return;
            }

            var coefficients = component.Coefficients.AsSpan(block * 64, 64);

            if (!_progressive)
            {
                DecodeBaselineBlock(bits, component, coefficients);
                return;
            }

            if (spectralStart == 0)
            {
                // The block's mean, which a scan may declare one bit at a time.
                if (high == 0)
                {
                    DecodeDcFirst(bits, component, coefficients, low);
                }
                else
                {
                    // A DC refinement scan adds one more bit at position low to the mean.
                    coefficients[0] |= (short)(bits.ReadBit() << low);
                }

                return;
            }

            if (high == 0)
            {
                DecodeAcFirst(bits, component, coefficients, spectralStart, spectralEnd, low);
            }
            else
            {
                DecodeAcRefine(bits, component, coefficients, spectralStart, spectralEnd, low);
            }
        }

        /// <summary>
        /// The baseline frame's block: its mean difference then sixty-three
        /// coefficients, each a count of the zeros before it and the
        /// bits that spell its sign and magnitude.
        /// </summary>
        private void DecodeBaselineBlock(BitReader bits, Component component,
            Span<short> coefficients)
        {
            var dcTable = _dc[component.DcTable]
                ?? throw new TextureFormatException("A JPEG scan names an absent DC table.");

            var acTable = _ac[component.AcTable]
                ?? throw new TextureFormatException("A JPEG scan names an absent AC table.");

            var size = dcTable.Decode(bits);
            // Size 0 means no change, and no extra bits are read.
            var difference = size == 0 ? 0 : Extend(bits.ReadBits(size), size);
            component.Predictor += difference;
            coefficients[0] = (short)component.Predictor;

            var index = 1;

            while (index < 64)
            {
                var symbol = acTable.Decode(bits);
                var run = symbol >> 4;
                var magnitude = symbol & 0x0F;

                if (magnitude == 0)
                {
                    if (run != 15)
                    {
                        break;
                    }

                    // Symbol 0xF0 means sixteen zeros in a row.
                    index += 16;
                    continue;
                }

                index += run;

                if (index >= 64)
                {
                    break;
                }

                coefficients[JpegImage.ZigZag[index]] =
                    (short)Extend(bits.ReadBits(magnitude), magnitude);

                index++;
            }
        }

        /// <summary>The block's mean in a progressive scan, shifted up by the bits not yet sent.</summary>
        private void DecodeDcFirst(BitReader bits, Component component,
            Span<short> coefficients, int low)
        {
            var table = _dc[component.DcTable]
                ?? throw new TextureFormatException("A JPEG scan names an absent DC table.");

            var size = table.Decode(bits);
            var difference = size == 0 ? 0 : Extend(bits.ReadBits(size), size);
            component.Predictor += difference;
            // A first scan sends only the upper bits. Shifting by low leaves room for the bits
            // later refinement scans add.
            coefficients[0] = (short)(component.Predictor << low);
        }

        /// <summary>
        /// One block's coefficients in a progressive scan's band, the run of
        /// blocks the scan left empty standing in for the whole of it.
        /// </summary>
        private void DecodeAcFirst(BitReader bits, Component component,
            Span<short> coefficients, int start, int end, int low)
        {
            if (_eobRun > 0)
            {
                _eobRun--;
                return;
            }

            var table = _ac[component.AcTable]
                ?? throw new TextureFormatException("A JPEG scan names an absent AC table.");

            var k = start;

            while (k <= end)
            {
                var symbol = table.Decode(bits);
                var run = symbol >> 4;
                var size = symbol & 0x0F;

                if (size == 0)
                {
                    if (run != 15)
                    {
                        // The rest of the band at zero, this block and every
                        // block after it up to the run's end.
                        _eobRun = (1 << run) - 1;

                        if (run > 0)
                        {
                            _eobRun += bits.ReadBits(run);
                        }

                        break;
                    }

                    k += 16;
                    continue;
                }

                k += run;

                if (k > end || k >= 64)
                {
                    break;
                }

                coefficients[JpegImage.ZigZag[k]] =
                    (short)(Extend(bits.ReadBits(size), size) << low);

                k++;
            }
        }

        /// <summary>
        /// One block's coefficients in a successive-approximation scan's band:
        /// new zeros move past the corrections, non-zero coefficients take one
        /// more bit each, and an end-of-band run only carries corrections on.
        /// </summary>
        private void DecodeAcRefine(BitReader bits, Component component,
            Span<short> coefficients, int start, int end, int low)
        {
            var table = _ac[component.AcTable]
                ?? throw new TextureFormatException("A JPEG scan names an absent AC table.");

            // p1 and m1 are the ±1 step at the bit this scan refines. For example, low 2 gives +4
            // and -4.
            var p1 = 1 << low;
            var m1 = -1 << low;
            var k = start;

            if (_eobRun <= 0)
            {
                while (k <= end)
                {
                    var symbol = table.Decode(bits);
                    var run = symbol >> 4;
                    var size = symbol & 0x0F;
                    var value = 0;

                    if (size == 0)
                    {
                        if (run != 15)
                        {
                            // Unlike the first-scan case, this block counts in _eobRun here,
                            // because it still needs its corrections applied below.
                            _eobRun = 1 << run;

                            if (run > 0)
                            {
                                _eobRun += bits.ReadBits(run);
                            }

                            break;
                        }
                    }
                    else
                    {
                        // The one new coefficient in a refinement scan is always ±1 at this bit. A
                        // zero-size symbol here, 0xF0, places no value and only skips sixteen
                        // zeros.
                        value = bits.ReadBit() != 0 ? p1 : m1;
                    }

                    // Runs count only coefficients that are still zero. Coefficients that are
                    // already non-zero are passed over, each taking one correction bit from the
                    // stream as it goes.
                    while (k <= end)
                    {
                        var coefficient = JpegImage.ZigZag[k];

                        if (coefficients[coefficient] != 0)
                        {
                            // A coefficient already emitted only takes a correction bit.
                            if (bits.ReadBit() != 0 &&
                                (coefficients[coefficient] & p1) == 0)
                            {
                                coefficients[coefficient] +=
                                    (short)(coefficients[coefficient] >= 0 ? p1 : m1);
                            }
                        }
                        else
                        {
                            if (run == 0)
                            {
                                if (value != 0)
                                {
                                    coefficients[coefficient] = (short)value;
                                }

                                k++;
                                break;
                            }

                            run--;
                        }

                        k++;
                    }
                }
            }

            // For the rest of the band, and for each whole block in the run, only the correction
            // bits of non-zero coefficients are read.
            if (_eobRun > 0)
            {
                for (; k <= end; k++)
                {
                    var coefficient = JpegImage.ZigZag[k];

                    if (coefficients[coefficient] != 0 && bits.ReadBit() != 0 &&
                        (coefficients[coefficient] & p1) == 0)
                    {
                        coefficients[coefficient] +=
                            (short)(coefficients[coefficient] >= 0 ? p1 : m1);
                    }
                }

                _eobRun--;
            }
        }

        /// <summary>Dequantises, inverse-transforms and converts every plane into the finished picture.</summary>
        private TextureImage Finish()
        {
            if (_components.Length == 0)
            {
                throw new TextureFormatException("A JPEG carried no frame.");
            }

            Span<float> block = stackalloc float[64];
            Span<float> temp = stackalloc float[64];

            foreach (var component in _components)
            {
                var table = _quant[component.QuantTable]
                    ?? throw new TextureFormatException(
                        $"A JPEG component names quantisation table {component.QuantTable}, which is absent.");

                var stride = component.BlocksPerLine * 8;
                component.Pixels = new byte[stride * component.BlocksPerColumn * 8];

                for (var blockRow = 0; blockRow < component.BlocksPerColumn; blockRow++)
                {
                    for (var blockCol = 0; blockCol < component.BlocksPerLine; blockCol++)
                    {
                        var start = (blockRow * component.BlocksPerLine + blockCol) * 64;

                        for (var i = 0; i < 64; i++)
                        {
                            // Both the coefficients and the table are in natural order, so they
                            // multiply index by index.
                            block[i] = component.Coefficients[start + i] * table[i];
                        }

                        InverseTransform(block, temp);

                        for (var row = 0; row < 8; row++)
                        {
                            for (var col = 0; col < 8; col++)
                            {
                                // Level shift: the transform produces values centred on zero, and
                                // adding 128 moves them into the 0 to 255 range.
                                var value = (int)MathF.Round(block[row * 8 + col]) + 128;
                                component.Pixels[
                                    (blockRow * 8 + row) * stride + blockCol * 8 + col] =
                                    (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
                            }
                        }
                    }
                }
            }

            return ToPixels();
        }

        /// <summary>
        /// Joins the planes under each pixel, converting three components
        /// from luma and chroma, the chroma planes centred on 128; fewer
        /// components give grey.
        /// </summary>
        private readonly TextureImage ToPixels()
        {
            var pixels = new Bgra32[_width * _height];

            var luma = _components[0];
            // The first three components are read as Y, Cb and Cr, in frame order. A fourth is
            // ignored.
            var chroma1 = _components.Length > 1 ? _components[1] : null;
            var chroma2 = _components.Length > 2 ? _components[2] : null;

            var lumaStride = luma.BlocksPerLine * 8;
            var stride1 = chroma1 == null ? 0 : chroma1.BlocksPerLine * 8;
            var stride2 = chroma2 == null ? 0 : chroma2.BlocksPerLine * 8;

            for (var y = 0; y < _height; y++)
            {
                for (var x = 0; x < _width; x++)
                {
                    var y0 = Sample(luma.Pixels, lumaStride, x, y, luma.H, luma.V);

                    if (chroma1 == null || chroma2 == null)
                    {
                        pixels[y * _width + x] = new Bgra32(y0, y0, y0, 255);
                        continue;
                    }

                    var cb = Sample(chroma1.Pixels, stride1, x, y, chroma1.H, chroma1.V) - 128f;
                    var cr = Sample(chroma2.Pixels, stride2, x, y, chroma2.H, chroma2.V) - 128f;

                    // Bgra32 takes blue, green and red in that order. These are the full-range
                    // YCbCr-to-RGB coefficients.
                    pixels[y * _width + x] = new Bgra32(
                        Clamp(y0 + 1.772f * cb),
                        Clamp(y0 - 0.344136f * cb - 0.714136f * cr),
                        Clamp(y0 + 1.402f * cr),
                        255);
                }
            }

            // One level, starting at offset 0. There is no mipmap chain yet.
            return new TextureImage(_width, _height, 1, pixels, new int[1]);
        }

        private readonly byte Sample(byte[] plane, int stride, int x, int y, int h, int v)
        {
            if (stride == 0 || plane.Length == 0)
            {
                // With no samples, the value is mid-grey, which is also zero chroma.
                return 128;
            }

            // A plane sampled below the frame's largest factor has its
            // picture coordinates scaled down to its own.
            var px = h == _maxH ? x : x * h / _maxH;
            var py = v == _maxV ? y : y * v / _maxV;
            var index = py * stride + px;

            if (index < 0 || index >= plane.Length)
            {
                return 128;
            }

            return plane[index];
        }

        private static byte Clamp(float value) =>
            (byte)(value < 0 ? 0 : value > 255 ? 255 : (int)MathF.Round(value));

        /// <summary>
        /// The signed value a magnitude category and its bits stand for.
        /// </summary>
        private static int Extend(int value, int size)
        {
            // Values whose top bit is set are positive. The rest stand for negatives. For example,
            // size 3 maps 0 to 3 onto -7 to -4 and keeps 4 to 7 as they are.
            if (value >= (1 << (size - 1)))
            {
                return value;
            }

            return value - (1 << size) + 1;
        }

        /// <summary>
        /// The inverse transform, dequantised values reconstructed to the
        /// pixel by pixel sum of cosine-weighted coefficients, each block
        /// worked in place: its rows into the temporary block, then its
        /// columns back.
        /// </summary>
        private static void InverseTransform(Span<float> block, Span<float> temp)
        {
            for (var row = 0; row < 8; row++)
            {
                for (var x = 0; x < 8; x++)
                {
                    float sum = 0;

                    for (var u = 0; u < 8; u++)
                    {
                        // Rows first, into temp. Cu gives the DC term its 1/√2 weight.
                        sum += Cu(u) * block[row * 8 + u] * JpegImage.Cosine[x * 8 + u];
                    }

                    temp[row * 8 + x] = sum;
                }
            }

            for (var col = 0; col < 8; col++)
            {
                for (var x = 0; x < 8; x++)
                {
                    float sum = 0;

                    for (var v = 0; v < 8; v++)
                    {
                        sum += Cu(v) * temp[v * 8 + col] * JpegImage.Cosine[x * 8 + v];
                    }

                    // The 0.25 is (1/2)² from the normalisation of the two one-dimensional passes.
                    block[x * 8 + col] = sum * 0.25f;
                }
            }
        }

        private static float Cu(int u) => u == 0 ? MathF.Sqrt(0.5f) : 1f;
    }
}
