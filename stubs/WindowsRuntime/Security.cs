// Stand-in for Windows.Storage.Streams (IBuffer, Buffer, DataReader),
// Windows.Security.Cryptography(.Core) (CryptographicBuffer, HashAlgorithmProvider) and
// Windows.System.Profile (HardwareIdentification): real bytes, real SHA-256 and real hex through
// System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((Buffer)buffer).Bytes);
        }

        /// <summary>
        /// Fills value from the reader's position on, and moves the position past what it read.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            if (value.Length > bytes.Length - position)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Fewer bytes are left in the buffer.");
            }
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8
    }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return new Windows.Storage.Streams.Buffer(Encoding.UTF8.GetBytes(value));
        }

        public static string EncodeToHexString(IBuffer buffer)
        {
            return Convert.ToHexStringLower(((Windows.Storage.Streams.Buffer)buffer).Bytes);
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider()
        {
        }

        /// <summary>
        /// Only "SHA256" is known here; any other name is refused.
        /// </summary>
        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            if (algorithm != "SHA256")
            {
                throw new ArgumentException("Unknown hash algorithm: " + algorithm, nameof(algorithm));
            }
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            return new Windows.Storage.Streams.Buffer(SHA256.HashData(((Windows.Storage.Streams.Buffer)data).Bytes));
        }
    }
}

namespace Windows.System.Profile
{
    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class HardwareIdentification
    {
        /// <summary>
        /// The token is the SHA-256 of this machine's name, so it stays the same on this machine.
        /// </summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            return new HardwareToken(new Windows.Storage.Streams.Buffer(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))));
        }
    }
}
