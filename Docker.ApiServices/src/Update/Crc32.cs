/*
 * Computes the standard CRC-32 (reflected polynomial 0xEDB88320, register starting at all ones,
 * inverted at the end) using a 256-entry table built once per instance. AppcastParser uses it to
 * place users into rollout buckets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Docker.ApiServices.Update
{
    /// <summary>
    /// Implementation based on https://en.wikipedia.org/wiki/Cyclic_redundancy_check#Computation
    /// </summary>
    public class Crc32
    {
        /// <summary>
        /// The representation of what the CRC32 checksum register has after the value is first computed. This is used
        /// as a lookup table for the CRC register.
        /// </summary>
        private readonly uint[] _checksumTable;

        /// <summary>
        /// Constructor for creating the Crc32 implementation.
        /// </summary>
        public Crc32()
        {
            // Entry i is i run through eight shift steps with a conditional XOR; for i = 0x80,
            // seven plain shifts leave 1 and the eighth gives 0xEDB88320, while entry 0 stays 0.
            _checksumTable = Enumerable.Range(0, 0x100).Select(i =>
            {
                var checksumRegister = (uint)i;

                const int leastSignificantBit = 1;
                const uint cutoffCondition = leastSignificantBit;

                const int maxBitIteration = 0x8;
                const int startingIteration = 0x0;
                const int iterationStride = 1;
                const uint polynomialValue = 0xEDB88320;

                for (var bitIteration = startingIteration; bitIteration < maxBitIteration; bitIteration += iterationStride)
                {
                    checksumRegister = (checksumRegister & cutoffCondition) > 0 ? polynomialValue ^ (checksumRegister >> 1) : checksumRegister >> 1;
                }

                return checksumRegister;
            }).ToArray();
        }

        /// <summary>
        /// Each element goes through Convert.ToByte and is folded in one byte per step; ASCII
        /// "123456789" gives 0xCBF43926, and an empty sequence gives 0.
        /// </summary>
        public uint Get<T>(IEnumerable<T> byteStream)
        {
            try
            {
                uint checksumRegister = uint.MaxValue;

                foreach (var currentByte in byteStream)
                {
                    // & binds tighter than ^ in C#, so the index is the register's low byte XOR
                    // the input byte, always 0 to 255.
                    var tableIndex = (int)(checksumRegister & 0xFF ^ Convert.ToByte(currentByte));
                    checksumRegister = _checksumTable[tableIndex] ^ (checksumRegister >> 8);
                }

                return ~checksumRegister;
            }
            catch (FormatException e)
            {
                // Conversion failures, such as an int of 300 (overflow) or a non-numeric string
                // (format), are rethrown with the original as inner exception.
                throw new Exception("Could not read the stream out as bytes.", e);
            }
            catch (InvalidCastException e)
            {
                throw new Exception("Could not read the stream out as bytes.", e);
            }
            catch (OverflowException e)
            {
                throw new Exception("Could not read the stream out as bytes.", e);
            }
        }
    }
}
