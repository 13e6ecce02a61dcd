/*
 * Serves a fixed set of strings from one byte table. The static constructor decodes the table in
 * place once. Each GetStringNN getter then turns its own slice of the table into a UTF-8 string,
 * the first time it is called, and caches the result in the slot with the same number.
 * SimpleAuthorizationTokenProvider reads GetString11 and GetString20 through GetString26 for its
 * preference tags, OAuth parameters, cookie header and error message.
 */
namespace Strings
{
    using System.Runtime.InteropServices;
    using System.Text;
    
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// After the static constructor finishes, this holds decoded bytes, not the literal values.
        /// Every getter reads a slice of it by offset and length.
        /// </summary>
        internal static byte[] EncodedData;
        
        /// <summary>
        /// Holds one slot per getter, indices 0 to 29. A null slot means that string has not been
        /// built yet.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// The runtime runs this once, before any static member is first used, so a getter never
        /// sees undecoded bytes.
        /// </summary>
        static StringTable()
        {
            StringTable.StringCache = new string[30];
            StringTable.EncodedData = new byte[] { 201, 202, 196, 197, 199, 193, 203, 223, 203, 205, 199, 200, 200, 192, 199, 196, 214, 215, 253, 202, 202, 222, 222, 209, 219, 192, 216, 212, 210, 212, 213, 217, 230, 195, 237, 229, 234, 236, 237, 225, 238, 214, 238, 233, 227, 235, 224, 230, 251, 247, 244, 223, 247, 241, 245, 238, 250, 246, 244, 225, 243, 242, 230, 214, 130, 138, 134, 142, 139, 139, 131, 152, 150, 132, 143, 136, 136, 128, 167, 137, 147, 158, 150, 141, 183, 155, 178, 152, 145, 163, 130, 158, 128, 158, 144, 144, 184, 155, 186, 166, 168, 166, 160, 168, 145, 166, 178, 183, 163, 181, 151, 177, 168, 178, 182, 190, 144, 186, 191, 130, 155, 183, 234, 241, 250, 247, 128, 186, 65, 78, 70, 9, 75, 87, 92, 68, 80, 70, 68, 111, 67, 68, 64, 64, 92, 90, 77, 85, 74, 120, 89, 83, 87, 65, 81, 93, 114, 82, 82, 84, 127, 103, 124, 74, 97, 122, 98, 121, 112, 122, 67, 110, 98, 98, 87, 113, 104, 114, 118, 126, 53, 126, 127, 111, 77, 101, 113, 125, 99, 114, 103, 113, 15, 29, 1, 10, 11, 38, 8, 87, 83, 91, 82, 85, 34, 84, 86, 83, 87, 79, 75, 58, 59, 82, 72, 75, 69, 69, 93, 73, 71, 65, 76, 88, 114, 120, 9, 12, 13, 121, 117, 116, 4, 117, 119, 114, 10, 40, 35, 44, 52, 117, 27, 54, 49, 52, 53, 56, 33, 16, 63, 62, 61, 62, 49, 37, 216, 196, 197, 217, 218, 193, 195, 195, 199, 226, 213, 213, 206, 194, 202, 209, 211, 216, 217, 205, 215, 208, 210, 157, 209, 210, 222, 210, 211, 219, 216, 208, 238, 223, 199, 205, 193, 216, 254, 226, 236, 228, 160, 244, 245, 226, 246, 245, 246, 250, 251, 252, 221, 254, 240, 241 };
            for (int i = 0; i < StringTable.EncodedData.Length; i = i + 1)
            {
                // Each byte is XORed with its own position and with 170, so the key changes along
                // the array. Because XOR undoes itself, running this loop a second time would
                // restore the literal values.
                StringTable.EncodedData[i] = (byte)(StringTable.EncodedData[i] ^ i ^ 170);
            }
        }
        
        /// <summary>
        /// Decodes length bytes starting at offset as UTF-8, stores the string in StringCache at
        /// index, and returns it. There is no locking, so two threads calling the same getter at
        /// once may both decode the slice and both store it.
        /// </summary>
        private static string CacheString(int index, int offset, int length)
        {
            string result = Encoding.UTF8.GetString(StringTable.EncodedData, offset, length);

			StringTable.StringCache[index] = result;

			return result;
        }

		public static string GetString00()
		{
			// The ?? returns the cached string when the slot is filled and otherwise builds it.
			// Slices sit back to back, each offset being the previous offset plus its length:
			// 0+7=7, 7+7=14, 14+15=29.
			return StringTable.StringCache[0] ?? StringTable.CacheString(0, 0, 7);
		}

		public static string GetString01()
		{
			return StringTable.StringCache[1] ?? StringTable.CacheString(1, 7, 7);
		}

		public static string GetString02()
		{
			return StringTable.StringCache[2] ?? StringTable.CacheString(2, 14, 15);
		}

		public static string GetString03()
		{
			return StringTable.StringCache[3] ?? StringTable.CacheString(3, 29, 8);
		}

		public static string GetString04()
		{
			return StringTable.StringCache[4] ?? StringTable.CacheString(4, 37, 10);
		}

		public static string GetString05()
		{
			return StringTable.StringCache[5] ?? StringTable.CacheString(5, 47, 12);
		}

		public static string GetString06()
		{
			return StringTable.StringCache[6] ?? StringTable.CacheString(6, 59, 11);
		}

		public static string GetString07()
		{
			return StringTable.StringCache[7] ?? StringTable.CacheString(7, 70, 8);
		}

		public static string GetString08()
		{
			return StringTable.StringCache[8] ?? StringTable.CacheString(8, 78, 8);
		}

		public static string GetString09()
		{
			return StringTable.StringCache[9] ?? StringTable.CacheString(9, 86, 11);
		}

		public static string GetString10()
		{
			return StringTable.StringCache[10] ?? StringTable.CacheString(10, 97, 19);
		}

		public static string GetString11()
		{
			return StringTable.StringCache[11] ?? StringTable.CacheString(11, 116, 4);
		}

		public static string GetString12()
		{
			// A length of 0 reads no bytes, so this slice and GetString13 both start at offset
			// 120.
			return StringTable.StringCache[12] ?? StringTable.CacheString(12, 120, 0);
		}

		public static string GetString13()
		{
			return StringTable.StringCache[13] ?? StringTable.CacheString(13, 120, 4);
		}

		public static string GetString14()
		{
			return StringTable.StringCache[14] ?? StringTable.CacheString(14, 124, 2);
		}

		public static string GetString15()
		{
			return StringTable.StringCache[15] ?? StringTable.CacheString(15, 126, 13);
		}

		public static string GetString16()
		{
			return StringTable.StringCache[16] ?? StringTable.CacheString(16, 139, 3);
		}

		public static string GetString17()
		{
			return StringTable.StringCache[17] ?? StringTable.CacheString(17, 142, 7);
		}

		public static string GetString18()
		{
			return StringTable.StringCache[18] ?? StringTable.CacheString(18, 149, 31);
		}

		public static string GetString19()
		{
			return StringTable.StringCache[19] ?? StringTable.CacheString(19, 180, 1);
		}

		public static string GetString20()
		{
			// Authorize uses this value and GetString21 as the key and value of its custom OAuth
			// parameter.
			return StringTable.StringCache[20] ?? StringTable.CacheString(20, 181, 10);
		}

		public static string GetString21()
		{
			return StringTable.StringCache[21] ?? StringTable.CacheString(21, 191, 45);
		}

		public static string GetString22()
		{
			// Authorize uses this as the preference key for stored cookies, both reading it on
			// refresh and writing it after a form result.
			return StringTable.StringCache[22] ?? StringTable.CacheString(22, 236, 13);
		}

		public static string GetString23()
		{
			return StringTable.StringCache[23] ?? StringTable.CacheString(23, 249, 6);
		}

		public static string GetString24()
		{
			return StringTable.StringCache[24] ?? StringTable.CacheString(24, 255, 6);
		}

		public static string GetString25()
		{
			return StringTable.StringCache[25] ?? StringTable.CacheString(25, 261, 4);
		}

		public static string GetString26()
		{
			// Authorize throws an exception with this message when PerformOAuth returns null.
			return StringTable.StringCache[26] ?? StringTable.CacheString(26, 265, 24);
		}

		public static string GetString27()
		{
			return StringTable.StringCache[27] ?? StringTable.CacheString(27, 289, 4);
		}

		public static string GetString28()
		{
			return StringTable.StringCache[28] ?? StringTable.CacheString(28, 293, 10);
		}

		public static string GetString29()
		{
			// The last slice ends at 303+9=312.
			return StringTable.StringCache[29] ?? StringTable.CacheString(29, 303, 9);
		}
    }
}
