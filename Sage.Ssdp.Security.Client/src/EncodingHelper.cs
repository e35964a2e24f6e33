using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace Sage.Ssdp.Security.Client
{
    [ComVisibleAttribute(false)]
    class EncodingHelper
    {
        /// <summary>
        /// ASCII encoding turns every non-ASCII character into '?', so such text does not
        /// round-trip.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Converts a byte array into a string.
        /// </summary>
        ///<param name="bytes_in"> the array of bytes to convert into a string </param>
        ///<return> a string converted from the parameter array </return>
        public static string ConvertToString(byte[] bytes_in)
        {
            
            // A null array gives an empty string rather than an exception.
            if (bytes_in == null) return "";          


            string result;
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

            // The result is not the Base64 of the raw bytes. They are decoded as ASCII first, so
            // bytes above 0x7F become '?'. Example: {0x41} gives "QQ==", the same as Encode, but
            // {0xFF} gives "Pw==", the Base64 of '?'.
            result = encoding.GetString(bytes_in);
            result = base64Encode(result);

            return result;
        }

        /// <summary>
        /// Encodes array of bytes into a base64-encoded string.
        /// 
        ///<param name="encbuff"> bytes to encode</param>
        ///<returns>encoded string</returns>
        /// 
        /// </summary>
        public static string Encode(byte[] encbuff)
        {
            return System.Convert.ToBase64String(encbuff);
        }


        /// <summary>
        /// Encodes string into a base64-encoded string
        /// 
        ///<param name="str"> string to encode</param>
        ///<returns>encoded string</returns>
        /// 
        /// </summary>
        public static string Encode(string str)
        {

            byte[] enbuff = System.Text.Encoding.ASCII.GetBytes(str);
            return System.Convert.ToBase64String(enbuff);
        }


        /// <summary>
        /// Decodes a base64 encoded string back into bytes.
        /// 
        ///<param name="str"> base64 encoded string</param>
        ///<returns>decoded array of bytes</returns>
        /// 
        /// </summary>
        public static byte[] Decode(string str)
        {
            // Throws FormatException on text that is not valid Base64, and ArgumentNullException
            // on null.
            return System.Convert.FromBase64String(str);
        }



        /// <summary>
        /// Encodes as UTF-8, unlike Encode(string), which uses ASCII. A null argument throws.
        /// </summary>
        public static string base64Encode(string data)
        {          
           
              byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(data);
              return System.Convert.ToBase64String(encbuff);
           
            
        }



        /// <summary>
        /// sees if two arrays of bytes are equal
        /// 
        ///<param name="ba1"> first array </param>
        ///<param name="ba2"> second array </param>
        ///<return> true if first equals second</return>
        /// 
        /// </summary>
        public static bool ArraysEqual(byte[] ba1, byte[] ba2)
        {
            // Null arguments throw rather than compare. Arrays of different lengths are unequal
            // without their contents being read.
            if (ba1 == null) throw new ArgumentNullException("ba1");
            if (ba2 == null) throw new ArgumentNullException("ba2");
            if (ba1.Length != ba2.Length) return false;

            for (int i = 0; i < ba1.Length; i++)
            {
                if (ba1[i] != ba2[i]) return false;
            }
            return true;
        }

    }
}
