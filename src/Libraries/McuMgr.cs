/*
 * Uploads firmware images to a device over a serial port and reads back its image versions, using
 * SMP requests whose payloads are CBOR maps. Every exchange takes the same path: BuildRequest
 * wraps a CBOR payload in an 8-byte header, a big-endian length and a CRC16. SendRequestAsync then
 * sends it as base64 lines, each with a two-byte frame descriptor. ReceiveResponse reverses these
 * steps and checks the CRC. Both public methods set a one-second read timeout, open the port only
 * if it is closed, and close it afterwards only in that case. Each instance keeps its own sequence
 * counter, which responses must echo; the random source and SHA-256 hasher are static and shared
 * by all instances.
 */
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ProtonUpdater.Libraries
{
    /// <summary>
    /// SMP related McuMgr class implementation
    /// </summary>
    public class McuMgr
    {
        /// <summary>
        /// Serial frame descriptor of the first frame of a packet.
        /// </summary>
        private const ushort SMPHeaderFirst = 0x0609;

        /// <summary>
        /// Serial frame descriptor of every following frame of a packet.
        /// </summary>
        private const ushort SMPHeaderSubsequent = 0x0414;

        /// <summary>
        /// Size of the file chunks that are uploaded per request.
        /// </summary>
        private const int chunkSize = 3984;

        /// <summary>
        /// Starts at a random value from 0 to 254 and wraps from 255 to 0 on increment. The static
        /// _random is initialized before any instance exists, so this initializer can use it.
        /// </summary>
        private byte _sequenceCounter = (byte)_random.Next(255);

        /// <summary>
        /// One per program because this is desired that multiple instances cannot run on the same device at once
        /// </summary>
        private static readonly Random _random = new();

        /// <summary>
        /// One per program because this is desired that multiple instances cannot run on the same device at once
        /// </summary>
        private static readonly SHA256 _hashGenerator = SHA256.Create();

        #region Implementation
        /// <summary>
        /// Generates new incrementing sequence ID between 0-255.
        /// </summary>
        /// <returns>the new sequence ID.</returns>
        private byte GetNextSequenceID() => ++_sequenceCounter;


        /// <summary>
        /// Calculates the CRC16 of the given buffer.
        /// </summary>
        /// <param name="initial">Initial value to start with.</param>
        /// <param name="buffer">The buffer to calculate the CRC from.</param>
        /// <returns>The calculated CRC16.</returns>
        private static ushort CalculateCRC16ITU(ushort initial, byte[] buffer)
        {
            // Processes each byte high bit first with no final XOR. Running it over a frame
            // followed by that frame's own big-endian CRC therefore yields 0, and ReceiveResponse
            // relies on this.
            var val = initial;
            foreach (var b in buffer)
            {
                // Swaps the two bytes of the running value, then folds in the next byte; the three
                // XORs below apply the 0x1021 polynomial without a lookup table.
                val = (ushort)((val >> 8) | (val << 8));
                val ^= b;
                val ^= (ushort)((val & 0xFF) >> 4);
                val ^= (ushort)(val << 12);
                val ^= (ushort)((val & 0xFF) << 5);
            }

            return val;
        }


        /// <summary>
        /// Builds the CBOR map for one upload chunk: image, data and off are always written, while
        /// len, sha and upgrade are added only when given. The declared entry count must equal the
        /// keys written or the writer rejects the map. For example, a first chunk with len and sha
        /// gives 3 + 1 + 1 = 5 entries, and a later chunk gives 3.
        /// </summary>
        private static byte[] BuildUploadPayload(byte image, byte[] data, uint off, uint? len = null, byte[]? sha = null, bool? upgrade = null)
        {
            var entryCount = 3 + (len.HasValue ? 1 : 0) + (sha is null ? 0 : 1) + (upgrade.HasValue ? 1 : 0);
            // Strict conformance, with indefinite-length conversion and multiple root values both
            // off, so the map is written as one definite-length item.
            CborWriter writer = new(CborConformanceMode.Strict, false, false);
            writer.WriteStartMap(entryCount);
            writer.WriteTextString("image");
            writer.WriteUInt32(image);
            writer.WriteTextString("data");
            writer.WriteByteString(data);
            if (len is not null)
            {
                writer.WriteTextString("len");
                writer.WriteUInt32(len.Value);
            }

            writer.WriteTextString("off");
            writer.WriteUInt32(off);
            if (sha is not null)
            {
                writer.WriteTextString("sha");
                writer.WriteByteString(sha);
            }

            if (upgrade is not null)
            {
                writer.WriteTextString("upgrade");
                writer.WriteBoolean(upgrade.Value);
            }

            writer.WriteEndMap();
            return writer.Encode();
        }
        /// <summary>
        /// Wraps a payload into one wire frame: a big-endian length counting header, payload and
        /// CRC, then the header with flags 0, the payload, and the big-endian CRC16 of header plus
        /// payload. For the one-byte empty-map payload the frame is 9 bytes, the length field is 11
        /// and the result is 13 bytes.
        /// </summary>
        private static byte[] BuildRequest(SMPOp op, SMPGroup group, SMPIdImage id, byte[] payload, byte sequenceID)
        {
            SMPHeader packet = new(op, 0, (ushort)payload.Length, group, sequenceID, id);
            var frame = packet.Serialize().Concat(payload).ToArray();
            var checksum = CalculateCRC16ITU(0, frame);
            var frameLength = (ushort)(frame.Length + 2);
            MemoryStream bufferStream = new(frameLength + 2);
            BinaryWriter writer = new(bufferStream);

            // BinaryWriter writes little-endian, so on a little-endian host the swap puts the
            // length on the wire high byte first.
            writer.Write((ushort)IPAddress.HostToNetworkOrder((short)frameLength));
            writer.Write(frame);
            writer.Write((ushort)IPAddress.HostToNetworkOrder((short)checksum));
            // Frames above 4096 bytes, counting the length prefix and CRC, are refused before
            // anything is sent.
            if (bufferStream.Length > 4096)
            {
                throw new InsufficientMemoryException("Packet to big for MTU");
            }

            return bufferStream.ToArray();
        }
        /// <summary>
        /// Sends a built frame as base64 text split into lines of at most 124 characters, each
        /// ended with a newline. The first line is prefixed with the first-frame descriptor and
        /// every later line with the subsequent-frame descriptor. A 300-character encoding goes out
        /// as lines of 124, 124 and 52 characters.
        /// </summary>
        private static async Task SendRequestAsync(SerialPort comPort, byte[] buffer, CancellationToken token)
        {
            // Dropping stale bytes in both directions keeps leftovers of an earlier or timed-out
            // exchange from being read as the start of the next response.
            comPort.DiscardInBuffer();
            comPort.DiscardOutBuffer();
            var bufferString = Convert.ToBase64String(buffer);
            var lineLength = 124;
            var bufferStringBytes = Encoding.ASCII.GetBytes(bufferString);
            var index = 0;
            while (index < bufferStringBytes.Length)
            {
                var descriptor = index == 0 ? SMPHeaderFirst : SMPHeaderSubsequent;
                // The descriptor goes out high byte first, so the first line starts with 0x06
                // 0x09.
                var descriptorBytes = new byte[] { (byte)(descriptor >> 8), (byte)(descriptor & 0xFF) };
                // Only the last line can be shorter, so shrinking lineLength in place does not
                // affect earlier lines.
                lineLength = Math.Min(lineLength, bufferStringBytes.Length - index);
                comPort.Write(descriptorBytes, 0, descriptorBytes.Length);
                await comPort.BaseStream.WriteAsync(bufferStringBytes.AsMemory(index, lineLength), token);
                comPort.Write("\n");
                index += lineLength;
            }
        }

        /// <summary>
        /// Reads one framed response: each line must start with the expected descriptor bytes and
        /// carries base64 text up to the newline. The first two decoded bytes give the big-endian
        /// length of the rest, and lines are read until that many bytes have arrived. The
        /// reassembled bytes must pass the CRC check; the first 8 form the header, and what lies
        /// between them and the last two CRC bytes forms the payload. With the port's read timeout
        /// set, a silent device raises TimeoutException from these reads.
        /// </summary>
        private static (SMPHeader Header, byte[] Payload) ReceiveResponse(SerialPort comPort)
        {
            byte[]? response = null;
            var dataReceived = 0;
            var dataExpected = -1;
            while (dataExpected < 0 || dataReceived < dataExpected)
            {

                var descriptor = dataReceived == 0 ? SMPHeaderFirst : SMPHeaderSubsequent;
                var descriptorBytes = new byte[] { (byte)(descriptor >> 8), (byte)(descriptor & 0xFF) };
                if (comPort.ReadByte() != descriptorBytes[0] || comPort.ReadByte() != descriptorBytes[1])
                {
                    throw new InvalidDataException("Response does not start with expected serial header");
                }

                var data = Convert.FromBase64String(comPort.ReadLine());
                dataReceived += data.Length;
                if (dataExpected < 0)
                {
                    // Example: a first line decoding to 20 bytes that begins 0x00 0x12 sets
                    // dataExpected to 18. After the two length bytes are subtracted, dataReceived
                    // is also 18, so the loop ends after one line.
                    dataExpected = (data[0] << 8) + data[1];
                    dataReceived -= 2;
                }

                // Only the first line carries the length prefix, so only its first two bytes are
                // dropped.
                response = response is null ? data.Skip(2).ToArray() : response.Concat(data).ToArray(); // append data
            }

            if (response is null)
            {
                throw new InvalidOperationException("Received empty response");
            }

            // Bytes beyond the declared length mean the lines do not match the frame, so the
            // response is rejected rather than trimmed.
            if (dataReceived > dataExpected)
            {
                throw new InvalidOperationException("Received to much data, response is broken");
            }

            // The CRC is run over header, payload and the received CRC together, which gives 0
            // only when they match.
            if (CalculateCRC16ITU(0, response) != 0)
            {
                throw new InvalidOperationException("Wrong CRC in payload of response");
            }

            var header = new SMPHeader(response);
            // Example: an 18-byte response yields an 8-byte header and an 8-byte payload, with the
            // 2 CRC bytes left out.
            var payload = response.AsSpan(SMPHeader.Size, response.Length - SMPHeader.Size - 2).ToArray();
            return (header, payload);
        }
        #endregion

        /// <summary>
        /// Flags the given file for program of the given image number.
        /// </summary>
        /// <param name="imageSlot">The image number to program, can be external flash or internal flash.</param>
        /// <param name="file">The file to program, is directly streamed thanks to arguments <see cref="IProgress{T}" /> and <see cref="CancellationToken" />progress reporting can be implemented as well as canceling.</param>
        /// <param name="comPort">The com port to write the blob to.</param>
        /// <param name="progress">Progress indicator, reports only when image is transfered, not programed in micro controller.</param>
        /// <param name="token">The cancellation token to cancel an already running transfer.</param>
        /// <returns>Provides a <see cref="Task" /> to asynchronously monitor functional state.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the SMP transfer fails.</exception>
        public async Task UploadImageAsync(byte imageSlot, IStorageFile file, SerialPort comPort, IProgress<(int, float)>? progress,
            CancellationToken token)
        {
            // Records whether this call opened the port, so the finally block closes only a port
            // it opened and leaves a caller's open port as it was.
            var openingComPort = false;
            try
            {
                // Makes every read in ReceiveResponse give up after one second with
                // TimeoutException, which the retry loop below handles.
                comPort.ReadTimeout = 1000;
                if (!comPort.IsOpen)
                {
                    comPort.Open();
                    openingComPort = true;
                }

                progress?.Report((imageSlot, 0.0F));
                await using var stream = await file.OpenReadAsync();
                // Length and hash go with the first chunk only; both are set to null after the
                // first accepted response.
                uint? imageLength = (uint)stream.Length;
                // Hashing reads the whole stream, so it must be rewound before the chunks are
                // read.
                var hash = _hashGenerator.ComputeHash(stream);
                stream.Seek(0, SeekOrigin.Begin);
                uint offset = 0;
                while (true)
                {
                    // A cancellation between chunks ends the upload as failed, not as done.
                    token.ThrowIfCancellationRequested();
                    // A new sequence ID per chunk lets the header check below reject a reply to
                    // another request; retries of this chunk resend the same frame with the same
                    // ID.
                    var sequenceID = GetNextSequenceID();
                    Memory<byte> fileChunk = new byte[chunkSize];
                    var bytesRead = await stream.ReadAsync(fileChunk, token);
                    if (bytesRead == 0)
                    {
                        progress?.Report((imageSlot, 100.0F));
                        break; // we got all chunks written now
                    }

                    // A short final read is trimmed so the data field carries only the bytes
                    // actually read.
                    if (bytesRead < fileChunk.Length)
                    {
                        fileChunk = new Memory<byte>(fileChunk.ToArray(), 0, bytesRead);
                    }

                    var payload = BuildUploadPayload(imageSlot, fileChunk.ToArray(), offset, imageLength, hash);
                    var request = BuildRequest(SMPOp.SMP_OP_WRITE, SMPGroup.SMP_GROUP_ID_IMAGE, SMPIdImage.SMP_ID_IMAGE_UPLOAD, payload, sequenceID);

                    // Up to three attempts, repeated only on TimeoutException; any other error
                    // leaves the loop at once. After a success the counter is at least 0, while
                    // three timeouts leave it at -1 because the post-decrement runs once more on
                    // the failing check.
                    var retryCounter = 3;
                    while (retryCounter-- > 0)
                    {
                        try
                        {
                            await SendRequestAsync(comPort, request, token);
                            var response = ReceiveResponse(comPort);
                            payload = response.Payload;
                            // The reply must be a write response with flags 0 that echoes the
                            // group, command and sequence ID of this request.
                            if (response.Header.Op != SMPOp.SMP_OP_WRITE_RSP || response.Header.Flags != 0 ||
                                response.Header.Group != SMPGroup.SMP_GROUP_ID_IMAGE ||
                                response.Header.SequenceID != sequenceID ||
                                response.Header.Id != SMPIdImage.SMP_ID_IMAGE_UPLOAD)
                            {
                                throw new InvalidDataException("Response header has unexpeted content");
                            }

                            break;
                        }
                        catch (TimeoutException)
                        {
                            // retry
                        }
                    }

                    if (retryCounter < 0)
                    {
                        throw new TimeoutException("Transfer timed out");
                    }

                    // Parses the device's reply map for the return code and the offset it expects
                    // next.
                    var reader = new CborReader(payload, CborConformanceMode.Strict, false);
                    reader.ReadStartMap();
                    uint? returnCode = null;
                    uint? returnOffset = null;
                    // Reads every key of the map and skips unknown ones, such as "match"; an "off"
                    // key without "rc" counts as success with rc 0.
                    while (reader.PeekState() != CborReaderState.EndMap)
                    {
                        var key = reader.ReadTextString();
                        if (key == "rc")
                        {
                            returnCode = reader.ReadUInt32();
                        }
                        else if (key == "off")
                        {
                            returnOffset = reader.ReadUInt32();
                            returnCode ??= 0;
                        }
                        else
                        {
                            reader.SkipValue();
                        }
                    }

                    reader.ReadEndMap();
                    // If neither rc nor off is present, returnCode stays null, which also counts
                    // as non-zero here.
                    if (returnCode != 0u)
                    {
                        throw new InvalidOperationException("Received non-zero return code: " + returnCode);
                    }

                    if (!returnOffset.HasValue)
                    {
                        throw new InvalidOperationException("Did not receive offset in response");
                    }

                    imageLength = null;
                    hash = null;
                    // The next chunk starts at the offset the device reports, not at the end of
                    // the chunk just sent, so the stream is repositioned there.
                    offset = returnOffset.Value;
                    stream.Seek(offset, SeekOrigin.Begin);
                    // Example: a 7968-byte file answered with off 3984 reports 50 percent. An off
                    // equal to the file length makes the next read return 0, which ends the loop.
                    progress?.Report((imageSlot, ((float)offset * 100) / stream.Length));
                }

            }
            catch
            {
                // Any failure, including a timeout, a bad response or a cancellation, surfaces as
                // InvalidOperationException carrying only the file name.
                throw new InvalidOperationException("Failed to program file: " + file.Name);
            }
            finally
            {
                if (openingComPort)
                {
                    comPort.Close();
                }
            }
        }

        /// <summary>
        /// Reads the image state of the device: the version that each image holds in slot 0.
        /// </summary>
        /// <param name="comPort">The com port the device is connected to.</param>
        /// <returns>Provides a <see cref="Task" /> whose result maps each image number to the version in its slot 0.</returns>
        /// <exception cref="TimeoutException">Thrown when the device does not answer within a second.</exception>
        /// <exception cref="InvalidDataException">Thrown when the response is no image state response.</exception>
        public async Task<Dictionary<byte, string>> ReadImageStateAsync(SerialPort comPort)
        {
            // As in UploadImageAsync, the port is closed at the end only when this call opened it;
            // exceptions here are not wrapped and keep their own types.
            var openingComPort = false;
            try
            {
                comPort.ReadTimeout = 1000;
                if (!comPort.IsOpen)
                {
                    comPort.Open();
                    openingComPort = true;
                }

                var sequenceID = GetNextSequenceID();
                // The payload is an empty CBOR map.
                var request = BuildRequest(SMPOp.SMP_OP_READ, SMPGroup.SMP_GROUP_ID_IMAGE, SMPIdImage.SMP_ID_IMAGE_STATE, [0xA0], sequenceID);
                await SendRequestAsync(comPort, request, CancellationToken.None);
                var (header, payload) = ReceiveResponse(comPort);
                // The reply must be a read response echoing this request's group, command and
                // sequence ID; flags are not compared here.
                if (header.Op != SMPOp.SMP_OP_READ_RSP || header.Group != SMPGroup.SMP_GROUP_ID_IMAGE ||
                    header.SequenceID != sequenceID || header.Id != SMPIdImage.SMP_ID_IMAGE_STATE)
                {
                    throw new InvalidDataException("Response header has unexpeted content");
                }

                var versions = new Dictionary<byte, string>();
                var reader = new CborReader(payload, CborConformanceMode.Strict, false);
                reader.ReadStartMap();
                while (reader.PeekState() != CborReaderState.EndMap)
                {
                    // Other top-level keys, such as "splitStatus", are skipped.
                    if (reader.ReadTextString() != "images")
                    {
                        reader.SkipValue();
                        continue;
                    }

                    // Each array entry is a map describing one image slot; its keys may come in
                    // any order and unknown keys are skipped.
                    reader.ReadStartArray();
                    while (reader.PeekState() != CborReaderState.EndArray)
                    {
                        // An image without "image" key is image 0.
                        byte image = 0;
                        // A missing slot key counts as slot 0.
                        uint slot = 0;
                        string? version = null;
                        reader.ReadStartMap();
                        while (reader.PeekState() != CborReaderState.EndMap)
                        {
                            switch (reader.ReadTextString())
                            {
                                case "image": image = (byte)reader.ReadUInt32(); break;
                                case "slot": slot = reader.ReadUInt32(); break;
                                case "version": version = reader.ReadTextString(); break;
                                default: reader.SkipValue(); break;
                            }
                        }

                        reader.ReadEndMap();
                        // Only slot-0 entries with a version are kept, and a later slot-0 entry
                        // for the same image replaces an earlier one. Example: entries {image 0,
                        // slot 0, version "1.2.0"} and {image 0, slot 1, version "1.3.0"} yield
                        // only 0 → "1.2.0".
                        if (slot == 0 && version is not null)
                        {
                            versions[image] = version;
                        }
                    }

                    reader.ReadEndArray();
                }

                reader.ReadEndMap();
                return versions;
            }
            finally
            {
                if (openingComPort)
                {
                    comPort.Close();
                }
            }
        }

        /// <summary>
        /// Header of an SMP packet.
        /// </summary>
        private sealed class SMPHeader
        {
            /// <summary>
            /// Eight bytes on the wire: op, flags, big-endian length, big-endian group, sequence ID
            /// and command ID, in that order; both the byte-array constructor and Serialize use
            /// this layout.
            /// </summary>
            public static readonly int Size = 8;

            public SMPOp Op;
            public byte Flags;
            public ushort Length;
            public SMPGroup Group;
            public byte SequenceID;
            public SMPIdImage Id;

            public SMPHeader(SMPOp op, byte flags, ushort length, SMPGroup group, byte sequenceID, SMPIdImage id)
            {
                Op = op;
                Flags = flags;
                Length = length;
                Group = group;
                SequenceID = sequenceID;
                Id = id;
            }

            /// <summary>
            /// Reads only the first 8 bytes, so ReceiveResponse can pass the whole response
            /// including payload and CRC.
            /// </summary>
            public SMPHeader(byte[] buffer)
            {
                if (buffer.Length < Size)
                {
                    throw new ArgumentException("Input buffer for deserialization must have a size of at least" + Size + "bytes");
                }

                BinaryReader reader = new(new MemoryStream(buffer));
                Op = (SMPOp)reader.ReadByte();
                Flags = reader.ReadByte();
                Length = (ushort)IPAddress.NetworkToHostOrder((short)reader.ReadUInt16());
                Group = (SMPGroup)IPAddress.NetworkToHostOrder((short)reader.ReadUInt16());
                SequenceID = reader.ReadByte();
                Id = (SMPIdImage)reader.ReadByte();
            }

            public byte[] Serialize()
            {
                MemoryStream stream = new(Size);
                BinaryWriter writer = new(stream);
                writer.Write((byte)Op);
                writer.Write(Flags);
                writer.Write((ushort)IPAddress.HostToNetworkOrder((short)Length));
                writer.Write((ushort)IPAddress.HostToNetworkOrder((short)Group));
                writer.Write(SequenceID);
                writer.Write((byte)Id);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Sent in the header as a 16-bit big-endian value; only the image group is used by the
        /// requests built here.
        /// </summary>
        private enum SMPGroup : ushort
        {
            SMP_GROUP_ID_OS = 0,
            SMP_GROUP_ID_IMAGE = 1,
            SMP_GROUP_ID_STAT = 2,
            SMP_GROUP_ID_SETTINGS = 3,
            SMP_GROUP_ID_LOG = 4,
            SMP_GROUP_ID_CRASH = 5,
            SMP_GROUP_ID_SPLIT = 6,
            SMP_GROUP_ID_RUN = 7,
            SMP_GROUP_ID_FS = 8,
            SMP_GROUP_ID_SHELL = 9,
            SMP_GROUP_ID_PERUSER = 64,
            ZEPHYR_SMP_GRP_BASIC = 63,
        }

        private enum SMPIdImage : byte
        {
            SMP_ID_IMAGE_STATE = 0,
            SMP_ID_IMAGE_UPLOAD = 1,
            SMP_ID_IMAGE_FILE = 2,
            SMP_ID_IMAGE_CORELIST = 3,
            SMP_ID_IMAGE_CORELOAD = 4,
            SMP_ID_IMAGE_ERASE = 5,
        }

        /// <summary>
        /// Each response op is its request op plus one, and the callers check for that exact value.
        /// </summary>
        private enum SMPOp : byte
        {
            SMP_OP_READ = 0,
            SMP_OP_READ_RSP = 1,
            SMP_OP_WRITE = 2,
            SMP_OP_WRITE_RSP = 3,
        }
    }

}
