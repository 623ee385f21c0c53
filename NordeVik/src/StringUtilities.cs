using System;
using System.Text.RegularExpressions;

namespace String_Utilities
{
    /// <summary>
    /// Splitting and the address checks that the channel configs use.
    /// </summary>
    public class StringUtilities
    {
        /// <summary>
        /// The Index-th item between separators, counting from 0; "" when there are fewer items.
        /// </summary>
        public static string GetItemX(string Str, char Separator, int Index)
        {
            string[] Items = Str.Split(Separator);
            if (Index < Items.Length)
            {
                return Items[Index];
            }
            return "";
        }

        public static string GetFirstItem(string Str, char Separator)
        {
            return GetItemX(Str, Separator, 0);
        }

        /// <summary>
        /// A dotted quad of four numbers from 0 to 255, for example "10.0.0.205".
        /// </summary>
        public static bool LegalIPAddress(string Address)
        {
            if (Address == null || !Regex.IsMatch(Address, @"^\d{1,3}(\.\d{1,3}){3}$"))
            {
                return false;
            }
            foreach (string Part in Address.Split('.'))
            {
                if (Int32.Parse(Part) > 255)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Six two-digit hex pairs joined by ':', for example "00:A0:96:00:00:00".
        /// </summary>
        public static bool LegalBTAddress(string Address)
        {
            return Address != null && Regex.IsMatch(Address, @"^[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}$");
        }

        /// <summary>
        /// "COM" and a number, or an absolute device path such as /dev/ttyS0, which is what
        /// SerialPort takes under Mono.
        /// </summary>
        public static bool LegalComPort(string Port)
        {
            return Port != null && (Regex.IsMatch(Port, @"^COM\d+$", RegexOptions.IgnoreCase) || (Port.StartsWith("/") && Port.Length > 1));
        }
    }
}
