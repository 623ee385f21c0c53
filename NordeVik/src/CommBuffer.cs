/*
 * Holds a fixed-size byte array plus a fill count, with helpers to append, trim, read and print
 * it. Every Add and Pad writes at Length and moves it forward after a capacity check, so those
 * calls keep Length within MaxLength. An item that does not fit is dropped whole, with no error.
 * GetByte and GetString throw SystemException for positions outside the filled part, and the
 * string parsers are built on GetString. The CRC and print helpers only look at the first Length
 * bytes.
 */
using System;

using CRC_Utilities;

namespace NordeVik
{
    public class CommBuffer
    {
        // Could be private, but then you can't be so efficient!

        public byte[] Bytes;
        /// <summary>
        /// Number of valid bytes from the start of Bytes; anything past it is stale and is ignored
        /// by GetByte, the printers and the CRC.
        /// </summary>
        public int Length;
        public int MaxLength;

        public CommBuffer(int Size)
        {
            Bytes = new byte[Size];
            Length = 0;
            MaxLength = Size;
        }

        public void Clear()
        {
            // Only the count is reset; the old bytes stay in the array until later adds overwrite
            // them.
            Length = 0;
        }

        public void Add(byte tByte)
        {
            if (Length < MaxLength)
            {
                Bytes[Length++] = tByte;
            }
        }
        public void Add(short tShort)
        {

            SmartShort tSS = new SmartShort();
            CommBuffer tBuff = new CommBuffer(10);

            // The bytes SmartShort writes into the scratch buffer are swapped in pairs before
            // being appended, so their order is reversed from what ToBytes produced.
            if ((Length + 2) <= MaxLength)
            {
                tSS.Value = tShort;
                tSS.ToBytes(ref tBuff);
                tBuff.SwapEndian();
                this.Add(tBuff);
            }
        }

        public void Add(String tString)
        {
            // Each char is cast to byte, which keeps only its low eight bits.
            if ((Length + tString.Length) <= MaxLength)
            {
                for (int i = 0; i < tString.Length; i++)
                {
                    Bytes[Length++] = (byte)tString[i];
                }
            }
        }

        public void Add(CommBuffer tBuff)
        {
            if ((Length + tBuff.Length) <= MaxLength)
            {
                for (int i = 0; i < tBuff.Length; i++)
                {
                    Bytes[Length++] = tBuff.Bytes[i];
                }
            }
        }

        public void Add(CommBuffer tBuff, int Index, int NumToCopy)
        {
            if (((Length + NumToCopy) <= MaxLength) && (NumToCopy <= tBuff.Length))
            {
                for (int i = Index; i < (NumToCopy + Index); i++)
                {
                    Bytes[Length++] = tBuff.Bytes[i];
                }
            }
        }

        /// <summary>
        /// The zeros are added only if all of them fit; otherwise nothing is added.
        /// </summary>
        public void Pad(int HowManyZeros)
        {
            if ((Length + HowManyZeros) <= MaxLength)
            {
                for (int i = 0; i < HowManyZeros; i++)
                {
                    Bytes[Length++] = 0;
                }
            }
        }

        public void RemoveStart(int Count)
        {
            // Moves the remaining bytes to the front: with Length 5 and Count 2, bytes 2 to 4 move
            // to 0 to 2 and Length becomes 3. A Count larger than Length empties the buffer.
            if (Count <= Length)
            {
                for (int i = 0; i < (Length - Count); i++)
                {
                    Bytes[i] = Bytes[i + Count];
                }
                Length = Length - Count;
            }
            else
            {
                Length = 0;
            }
        }

        public void RemoveEnd(int Count)
        {
            Length = Length - Count;
        }

        public UInt16 GetAndRemoveChecksum()
        {
            // The last two bytes hold the value low byte first, so a buffer ending 34 12 returns
            // 0x1234. With fewer than two bytes, the array index goes negative and throws.
            UInt16 RetVal = (UInt16)(Bytes[Length - 1] * 256 + Bytes[Length - 2]);
            Length -= 2;
            return RetVal;
        }

        public byte GetByte(int Index)
        {

            if (Index < 0)
            {
                throw (new SystemException("Bad Index (" + Index + "/" + Length + ")"));
            }

            if (Index >= Length)
            {
               throw (new SystemException("Bad Length (" + Index + "/" + Length + ")"));
            }

            return Bytes[Index];
        }

        /// <summary>
        /// These three parse decimal text read through GetString, so a slice with no digits makes
        /// Parse throw. The Length parameter hides the field of the same name.
        /// </summary>
        public UInt16 GetUShortStr(int Index, int Length)
        {
            return UInt16.Parse(GetString(Index, Length));
        }
        public byte GetByteStr(int Index)
        {
            return byte.Parse(GetString(Index, 1));
        }
        public Boolean GetBoolStr(int Index, int Length)
        {
            return UInt16.Parse(GetString(Index, Length)) != 0;
        }

        public String GetString(int Index, int Length)
        {
            String RetVal = "";
            bool Done = false;

            if (Index < 0)
            {
                throw (new SystemException("Bad Index (" + Index + "/" + this.Length + ")"));
            }

            if ((Index + Length) > this.Length)
            {
                throw (new SystemException("Bad Length (" + Index + "/" + Length + "/" + this.Length + ")"));
            }

            // Reading stops at the first zero byte, so the bytes 'A','B',0,'C' give "AB"; each
            // byte becomes the char with the same code.
            for (int i = Index; (i < (Index + Length)) && (!Done); i++)
            {
                if (Bytes[i] == 0)
                {
                    Done = true;
                }
                else
                {
                    RetVal += ((char)Bytes[i]).ToString();
                }
            }

            return RetVal;
        }

        public void SwapEndian()
        {
            SwapEndian(0, Length);
        }

        public void SwapEndian(int Start, int HowMany)
        {
            byte tTmp;

            // Swaps neighbouring bytes in pairs: 01 02 03 04 becomes 02 01 04 03.
            for (int i = Start; i < (Start + HowMany); i += 2)
            {
                tTmp = Bytes[i];
                Bytes[i] = Bytes[i + 1];
                Bytes[i + 1] = tTmp;
            }

        }

        public String ToStr()
        {
            string RetVal = "";

            for (int i = 0; i < Length; i++)
            {
                RetVal = RetVal + Bytes[i] + " ";
            }
            // Each byte was written in decimal followed by a space; only the last space is trimmed
            // off.
            RetVal = RetVal.TrimEnd(new char[] { ' ' });
            return RetVal;
        }

        public String ToStrHex()
        {
            string RetVal = "";

            for (int i = 0; i < Length; i++)
            {
                RetVal = RetVal + Bytes[i].ToString("X2") + " ";
            }
            RetVal = RetVal.TrimEnd(new char[] { ' ' });
            return RetVal;
        }

        public void ConsolePrint()
        {
            Console.WriteLine("Console Length: " + Length);
            for (int i = 0; i < Length; i++)
            {
                Console.Write(Bytes[i] + " ");
            }
            Console.WriteLine("");
        }

        public void ConsolePrintHex()
        {
            Console.WriteLine("Console Length: " + Length);
            for (int i = 0; i < Length; i++)
            {
                Console.Write(Bytes[i].ToString("X2") + " ");
            }
            Console.WriteLine("");
        }

        public UInt16 CalculateCRC()
        {
            // Only the first Length bytes go into the CRC.
            return CRC.Calculate(this.Bytes, 0, this.Length);
        }

    }
}
