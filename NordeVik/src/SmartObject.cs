using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;

using String_Utilities;

namespace NordeVik
{
    /// <summary>
    /// Base for records whose public fields are turned into bytes, tag text and logs by reflection.
    /// Field order sets the byte layout.
    /// </summary>
    public class SmartObject
    {

        MemberList FieldsList;
        List<string> FieldsNames;
        List<string> FieldsTypes;

        /// <summary>
        /// Nothing in this class reads this flag; derived types or callers decide what it means.
        /// </summary>
        public Boolean RequiresSwapEndian = true;

        public SmartObject()
        {
            FieldsList = new MemberList();
            FieldsNames = new List<string>();
            FieldsTypes = new List<string>();
            // GetType returns the most derived type here, so a derived record's fields are already
            // listed while the base constructor is still running.
            BuildFieldsList();
        }

        private void BuildFieldsList()
        {
            // This should only be run in derived classes with all the memebers defined.  
            // I looked for a way to do it in this class, but I couldn't find it.  It did what seemed right, but
            // included the correct members, but also some that were silimar to them, but not enough to get the types right.
            // Once we get into the derived classes, the Type list seems to contain what we want!

            if (FieldsList.Count == 0)
            {
                Type tThisType = GetType();
                foreach (MemberInfo t in tThisType.GetMembers())
                {
                    // Only fields declared on the most derived type are kept, so fields from an
                    // in-between base class are left out. The order is the order reflection
                    // returns.
                    if ((t.MemberType == MemberTypes.Field) && (t.DeclaringType == tThisType))
                    {
                        FieldsList.Add(t);
                        FieldsNames.Add(t.Name);
                        FieldInfo tFI = tThisType.GetField(t.Name);

                        // The type name is the first word of the FieldInfo text. Mono writes it
                        // in full ("System.Int16"), so it is cut to the names the switches below
                        // match: "Int16" and the like, and "System.String".
                        FieldsTypes.Add(StringUtilities.GetFirstItem(tFI.ToString() , ' ').Replace("System.", "").Replace("String", "System.String"));
                    }
                }

            }
        }

        /// <summary>
        /// The field name is matched without regard to case. An unknown name gives index -1, and
        /// FieldsTypes[-1] then throws.
        /// </summary>
        public void SetValue(String FieldName, String NewValue)
        {
            // It would be nice to get this to work with no extra work in the 
            // derived classes - the generic version!  But I can figure out how to
            // get this working for a specific type (such as short).

            int tIndex = FieldsNames.FindIndex(delegate(String s) { return s.ToLower() == FieldName.ToLower(); });
            // GetField is case-sensitive, so it finds the field only when FieldName matches the
            // declared case. Otherwise tFI is null and the set throws.
            FieldInfo tFI = this.GetType().GetField(FieldName);

            switch (FieldsTypes[tIndex])
            {
                case "Int32":
                    tFI.SetValue(this, Int32.Parse(NewValue));
                    break;
                case "Int16":
                    tFI.SetValue(this, Int16.Parse(NewValue));
                    break;
                case "UInt16":
                    tFI.SetValue(this, UInt16.Parse(NewValue));
                    break;
                case "Byte":
                    tFI.SetValue(this, Byte.Parse(NewValue));
                    break;
                case "Boolean":
                    tFI.SetValue(this, Boolean.Parse(NewValue));
                    break;
                case "System.String":
                    tFI.SetValue(this, NewValue);
                    break;
                default:
                    break;
            }

        }

        public String GetValue(String FieldName)
        {

            // It would be nice to get this to work with no extra work in the 
            // derived classes - the generic version!  But I can figure out how to
            // get this working for a specific type (such as short).

            int tIndex = FieldsNames.FindIndex(delegate(String s) { return s.ToLower() == FieldName.ToLower(); });

            return GetValueAsString(tIndex);
        }

        private String GetValueAsString(int Index)
        {
            String RetVal = "";
            FieldInfo tFI = this.GetType().GetField(FieldsNames[Index]);
            
            switch (FieldsTypes[Index])
            {
                case "Int32":
                    Int32 tI32 = (Int32)tFI.GetValue(this);
                    RetVal = tI32.ToString();
                    break;
                case "Int16":
                    Int16 tI16 = (Int16)tFI.GetValue(this);
                    RetVal = tI16.ToString();
                    break;
                case "UInt16":
                    UInt16 tUI16 = (UInt16)tFI.GetValue(this);
                    RetVal = tUI16.ToString();
                    break;
                case "Byte":
                    byte tB = (byte)tFI.GetValue(this);
                    RetVal = tB.ToString();
                    break;
                case "Boolean":
                    bool tBool = (bool)tFI.GetValue(this);
                    RetVal = tBool.ToString();
                    break;
                case "System.String":
                    RetVal = (String)tFI.GetValue(this);
                    break;
                default:
                    break;
            }
            
            return RetVal;
        }
 
        /// <summary>
        /// Fields are read in declared order, low byte first, starting at offset 0. The buffer must
        /// hold every field, or the indexing throws.
        /// </summary>
        public virtual void FromBytes(CommBuffer Buffer)
        {
            // I tried to make this a generic way to read - which is isn't.  I have made it
            // much better that some of the dortier and/or old ways, but I don't really understand
            // the differences!
            
            int Index = 0;

            for (int i = 0; i < FieldsList.Count; i++)
            {
                FieldInfo tFI = this.GetType().GetField(FieldsNames[i]);

                switch (FieldsTypes[i])
                {
                    case "Int32":
                        Int32 tI32 = 0;
                        tI32 += Buffer.Bytes[Index++];
                        tI32 += Buffer.Bytes[Index++] << 8;
                        tI32 += Buffer.Bytes[Index++] << 16;
                        tI32 += Buffer.Bytes[Index++] << 24;
                        tFI.SetValue(this, tI32);
                        break;
                    case "Int16":
                        Int16 tI16 = 0;
                        tI16 += Buffer.Bytes[Index++];
                        // Shifting the high byte into an Int16 overflows for bytes of 0x80 and up.
                        // Under default unchecked arithmetic it wraps to a negative value: bytes
                        // 0x00 0xC2 give -15872.
                        tI16 += (Int16)(Buffer.Bytes[Index++] << 8);
                        tFI.SetValue(this, tI16);
                        break;
                    case "UInt16":
                        UInt16 tUI16 = 0;
                        tUI16 += Buffer.Bytes[Index++];
                        tUI16 += (UInt16)(Buffer.Bytes[Index++] << 8);
                        tFI.SetValue(this, tUI16);
                        break;
                    case "Byte":
                        tFI.SetValue(this, Buffer.Bytes[Index++]);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Writes straight into Bytes with no capacity check. The buffer must have room for every
        /// field, or an index exception is thrown.
        /// </summary>
        public void ToBytes(ref CommBuffer Buffer)
        {
            for (int i = 0; i < FieldsList.Count; i++)
            {
                FieldInfo tFI = this.GetType().GetField(FieldsNames[i]);

                switch (FieldsTypes[i])
                {
                    case "Int32":
                        Int32 tI32 = (Int32)tFI.GetValue(this);
                        Buffer.Bytes[Buffer.Length++] = (byte)(tI32 & 0xFF);
                        Buffer.Bytes[Buffer.Length++] = (byte)((tI32 & 0xFF00) >> 8);
                        Buffer.Bytes[Buffer.Length++] = (byte)((tI32 & 0xFF0000) >> 16);
                        // 0xFF000000 is a long literal, so this byte comes out right for negative
                        // values too: -2 writes FE FF FF FF.
                        Buffer.Bytes[Buffer.Length++] = (byte)((tI32 & 0xFF000000) >> 24);
                        break;
                    case "Int16":
                        Int16 tI16 = (Int16)tFI.GetValue(this);
                        Buffer.Bytes[Buffer.Length++] = (byte)(tI16 & 0x00FF);
                        Buffer.Bytes[Buffer.Length++] = (byte)((tI16 & 0xFF00) >> 8);
                        break;
                    case "UInt16":
                        UInt16 tUI16 = (UInt16)tFI.GetValue(this);
                        Buffer.Bytes[Buffer.Length++] = (byte)(tUI16 & 0x00FF);
                        Buffer.Bytes[Buffer.Length++] = (byte)((tUI16 & 0xFF00) >> 8);
                        break;
                    case "Byte":
                        Buffer.Bytes[Buffer.Length++] = (byte)tFI.GetValue(this);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Clone and Reload leave out version and checksum, so an imported file cannot overwrite
        /// them.
        /// </summary>
        public virtual Boolean IncludeElement(String tName, CopyTypes CopyLevel)
        {
            Boolean b1 = tName.Equals("version") && (CopyLevel <= CopyTypes.Reload);
            Boolean b2 = tName.Equals("checksum") && (CopyLevel <= CopyTypes.Reload);

            return !(b1 || b2);
        }

        /// <summary>
        /// Expects one tag per line with the opening tag first. The last two split pieces are
        /// skipped, meaning the closing tag and the empty piece after its trailing line break.
        /// </summary>
        public void FromXML(String tXML, CopyTypes CopyLevel, ref String Changed)
        {
            String[] lines;

            tXML = tXML.Replace("\r\n", "\r");

            lines = tXML.Split(new Char[] {'\r'});

            String tOldVal = "";

            Changed = "";
            int i = 1; // Skip open tag
            for (i = 1; i < (lines.Length - 2); i++)
            {
                // remove last part for display
                String[] Parts = lines[i].Replace("<\\",">").Replace("<", "").Split('>');

                String Tag = Parts[0];
                String Val = Parts[1];

                if(IncludeElement(Tag, CopyLevel))
                {
                    // A line that fails to parse or set is skipped without notice and is left out
                    // of Changed.
                    try
                    {
                        tOldVal = GetValue(Tag);
                        SetValue(Tag, Val);

                        if(!tOldVal.Equals(Val))
                             Changed += "    " + UIName(Tag) + ": " + Val + "   (" + tOldVal + ")" + "\r\n";
                    }
                    catch
                    {
                    }
                }
            }
            String tCloseTag = lines[i];
        }

        public String ToXML()
        {
            String RetVal = "";
            // The tag is the lower-case class name without its namespace, for example
            // "setupdata_v3".
            String tmpType = Path.GetExtension(GetType().ToString().ToLower()).Trim('.');
            RetVal = RetVal + "<" + tmpType + ">\r\n";
            for (int i = 0; i < FieldsList.Count; i++)
            {
                // Some fields might have names that start with "pad_" - we dont' want to send these!
                if (!FieldsNames[i].StartsWith("pad_"))
                {
                    RetVal = RetVal + "<" + FieldsNames[i].ToLower() + ">";
                    RetVal = RetVal + GetValueAsString(i);
                    // Closing tags use a backslash, "<\tag>", which FromXML depends on.
                    RetVal = RetVal + "<\\" + FieldsList[i].Name.ToLower() + ">\r\n";
                }
            }
            RetVal = RetVal + "<\\" + tmpType + ">\r\n";
            return (RetVal);
        }

        private static String UIName(String str)
        {
            str = str.Replace("_", " ");
            // For example "amp_rec_a_12_ah" becomes "Amp Rec A 12 Ah".
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(str.ToLower());
        }

        public virtual String ToLog()
        {
            String RetVal = "";
            String tmpType = Path.GetExtension(GetType().ToString()).Trim('.');
            RetVal = RetVal + tmpType + "\r\n";

            for (int i = 0; i < FieldsList.Count; i++)
            {
                // Some fields might have names that start with "pad_" - we dont' want to print these!
                if (!FieldsNames[i].StartsWith("pad_"))
                {
                    RetVal = RetVal + "    " + UIName(FieldsNames[i]) + ": ";
                    RetVal = RetVal + GetValueAsString(i);
                    RetVal = RetVal + "\r\n";
                }
            }
            return (RetVal);
        }

        public object Clone()
        {
            // A shallow copy: the field name and type lists are shared with the original.
            return (this.MemberwiseClone());
        }

    }
}
