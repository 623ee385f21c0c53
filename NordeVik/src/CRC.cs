/*
 * Computes a 16-bit CRC over Length bytes from Start, feeding each byte into the high half of the
 * register and shifting it out one bit at a time, most significant bit first.
 */
using System;

namespace CRC_Utilities
{
    /// <summary>
    /// CRC-16/CCITT-FALSE: polynomial 0x1021, start 0xFFFF, no reflection and no final xor.
    /// "123456789" gives 0x29B1.
    /// </summary>
    public class CRC
    {
        public static UInt16 Calculate(byte[] Bytes, int Start, int Length)
        {
            UInt16 Crc = 0xFFFF;

            for (int i = Start; i < (Start + Length); i++)
            {
                Crc ^= (UInt16)(Bytes[i] << 8);
                for (int Bit = 0; Bit < 8; Bit++)
                {
                    // If the top bit is set before the shift, it falls off and the polynomial is
                    // xored in to take its place.
                    if ((Crc & 0x8000) != 0)
                    {
                        Crc = (UInt16)((Crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        Crc = (UInt16)(Crc << 1);
                    }
                }
            }
            return Crc;
        }
    }
}
