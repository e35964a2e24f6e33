/*
 * Provides keyed hashing and symmetric string encryption behind a COM-visible interface. HGetK
 * computes an HMAC-SHA256 of an ASCII payload with a 16-character ASCII key, and HGet does the
 * same using HKW. HToStr, HFrStr and HComp convert and compare the resulting byte arrays. Setting
 * CrKW derives a 16-byte AES key and a 16-byte IV with Rfc2898DeriveBytes; StrToBy and StrFrBy
 * then encrypt and decrypt in CBC mode with them. The K variants build a temporary instance with
 * their own key, so the caller's derived key stays unchanged.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;


namespace Sage.PE.Tools.ToolCr
{
    /// <summary>
    /// Version tag returned by VGet and passed to the hash methods.
    /// </summary>
    public enum EVH
    {
        firstH=1,
    };

    public interface IclsToolCr
    {
        String HKW { get; set; }
         
        String CrKW { get; set; }
        byte[] HGetK(String p_sk, String p_spl, EVH p_vH = EVH.firstH);
        byte[] HGet(String p_spl, EVH p_vH = EVH.firstH);
        EVH VGet();
        String HToStr(Object p_objH);
        byte[] HFrStr(string p_sH);
        bool HComp(Object p_obj1, Object p_obj2);


        byte[] StrToBy(string p_st);
        byte[] StrToByK(string p_st, string p_sk);
        string StrFrBy(Object p_obj);
        string StrFrByK(Object p_obj, string p_sk);
    }

   [ClassInterface(ClassInterfaceType.None)]
    public class clsToolCr:IclsToolCr 
    {
        
        const EVH cVCurrent = EVH.firstH;
        
        private String msHKW;
        public String HKW
        {
            set { msHKW = value; }
            // A key that was never set reads as an empty string, which HGetK then rejects with
            // ArgumentNullException.
            get { if (msHKW == null) return (""); else return (msHKW); }
        }


        private String msCrKW;
        public String CrKW
        {
            // msCrKW is assigned before derivation runs. If SetDerivation throws for a short or
            // empty value, the property reads the new string while the key and IV still come from
            // the previous value, or stay null.
            set { msCrKW = value; SetDerivation(value); }
            get { if (msCrKW == null) return (""); else return (msCrKW); }
        }

        /// <summary>
        /// Null until CrKW is first set successfully; until then StrToBy and StrFrBy throw
        /// ArgumentNullException.
        /// </summary>
        private byte[] mbCrK;
        private byte[] mbCrIV;

        public byte[] HGetK(String p_sk, String p_spl, EVH p_vH = cVCurrent)
        {

            if (p_sk == null || p_sk.Length <= 0) throw new ArgumentNullException("k");
            // The key must be exactly 16 characters; with ASCII encoding, that gives a 16-byte
            // HMAC key.
            if (p_sk.Length != 16) throw new ArgumentOutOfRangeException("k");

            if (p_spl == null || p_spl.Length <= 0) throw new ArgumentNullException("pl");

            using (var l_HASA = new HMACSHA256(Encoding.ASCII.GetBytes(p_sk)))
            {
                // HMAC-SHA256 always yields 32 bytes, so HToStr of the result is a 44-character
                // Base64 string.
                return (l_HASA.ComputeHash(Encoding.ASCII.GetBytes(p_spl)));
            }
        }

        public EVH VGet ()
        {
            return cVCurrent;
        }

        public byte[] HGet(String p_spl, EVH p_vH = cVCurrent)
        {
            return HGetK(this.HKW, p_spl, p_vH);            
        }


        public String HToStr(Object p_objH)
        {
            // The cast throws InvalidCastException for any non-null value that is not a byte
            // array, before the null check runs.
            byte[] l_bH = (byte[])p_objH;
            if (l_bH == null || l_bH.Length == 0) throw new ArgumentNullException("h");

            return (Convert.ToBase64String(l_bH));
        }


        public byte[] HFrStr(string p_sH)
        {
            if (p_sH == null || p_sH.Length <= 0) throw new ArgumentNullException("h");

            return (Convert.FromBase64String(p_sH));
        }


        public bool HComp(Object p_obj1, Object p_obj2)
        {
            bool retour = false;

            byte[] l_bH1 = (byte[])p_obj1;
            byte[] l_bH2 = (byte[])p_obj2;

            if (l_bH1 == null || l_bH1.Length == 0) throw new ArgumentNullException("H1");
            if (l_bH2 == null || l_bH2.Length == 0) throw new ArgumentNullException("H2");
            // Arrays of different lengths compare unequal without an error; equal-length arrays
            // are scanned to the end, and retour records any differing byte.
            if (l_bH1.Length != l_bH2.Length) return (false);

            for (int i = 0; i < l_bH1.Length; i++)
            {
                if (l_bH2[i] != l_bH1[i])
                {
                    retour = true;
                }
            }
 
            return (!retour);

        }



        private void SetDerivation(String p_sk)
        {
            if (p_sk == null || p_sk.Length <= 0) throw new ArgumentNullException("k");
            // The word must be longer than 8 characters, so 9 is the minimum accepted length.
            if (p_sk.Length <= 8) throw new ArgumentOutOfRangeException("k");

            //Password-based key derivation function RFC 2898. http://en.wikipedia.org/wiki/PBKDF2
            // Prend un MotDePasse et Retourne une clé et un vecteur d'initialisation pour les algotithmes
            // symétriques .NET hérités de la classe SymmetricAlgorithm: (DES, RC2, RIJ, Rihndael,TripleDES)

            var l_pdb= new Rfc2898DeriveBytes(p_sk, Encoding.UTF8.GetBytes(p_sk)); // iteration count by default

            // Both calls read from the same derived stream, so the IV is the 16 bytes that follow
            // the key. The same word always yields the same key and IV, which lets StrFrByK
            // decrypt data that another instance encrypted.
            mbCrK = l_pdb.GetBytes(16);
            mbCrIV = l_pdb.GetBytes(16);
        }

        public byte[] StrToBy(string p_st)
        {
            return (StrToByKCr(p_st, mbCrK, mbCrIV));            
        }


        /// <summary>
        /// Throws from the CrKW setter of the temporary instance when p_sk has 8 characters or
        /// fewer.
        /// </summary>
        public byte[] StrToByK(string p_st, string p_sk)
        {
            // derived in another instance, so the key of CrKW stays
            return (new clsToolCr { CrKW = p_sk }.StrToBy(p_st));
        }


        private byte[] StrToByKCr(string p_st, byte[] Key, byte[] IV)
        {
            byte[] l_obj=null;

            if (p_st == null || p_st.Length <= 0) throw new ArgumentNullException("t");
            if (Key == null || Key.Length == 0) throw new ArgumentNullException("k");
            if (IV == null || IV.Length == 0) throw new ArgumentNullException("IV");

            using (var aesAlg = new AesManaged())
            {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // AesManaged pads with PKCS7 by default, so the output is the UTF-8 length rounded
                // up to the next multiple of 16. For example, a 10-byte text gives 16 bytes and a
                // 16-byte text gives 32.
                var l_cyE = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msStrm = new MemoryStream())
                {
                    using (CryptoStream csStrm = new CryptoStream(msStrm, l_cyE, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swStrm = new StreamWriter(csStrm))
                        {
                            swStrm.Write(p_st);
                        }

                        // Disposing the StreamWriter flushes it and closes the CryptoStream, which
                        // writes the final padded block. Reading msStrm only after that point
                        // captures the complete ciphertext, and ToArray still works on a closed
                        // MemoryStream.
                        l_obj = msStrm.ToArray();
                    }
                }
            }

            return (l_obj);
        }



        public string StrFrBy(Object p_obj)
        {
            return (StrFrByKCr(p_obj,mbCrK, mbCrIV));                        
        }


        public string StrFrByK(Object p_obj, string p_sk)
        {
            // Key derivation runs again on every call, so decrypting many blocks this way repeats
            // the Rfc2898 work each time.
            return (new clsToolCr { CrKW = p_sk }.StrFrBy(p_obj));
        }


        private string StrFrByKCr(Object p_obj, byte[] Key, byte[] IV)
        {
            byte[] l_by = (byte[])p_obj;           
            if (l_by == null || l_by.Length == 0) throw new ArgumentNullException("t");
            if (Key == null || Key.Length == 0) throw new ArgumentNullException("k");
            if (IV == null || IV.Length == 0) throw new ArgumentNullException("IV");

            String l_st =null;
 
            using (var aesAlg = new AesManaged())
            {
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Key = Key;
                aesAlg.IV = IV;
              
                var l_cyD = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
             
                using (MemoryStream msStrm = new MemoryStream(l_by))
                {
                    using (CryptoStream csStrm = new CryptoStream(msStrm, l_cyD, CryptoStreamMode.Read))

                    using (StreamReader swStrm = new StreamReader(csStrm)) 
                    {
                        // A wrong key or truncated input normally fails at padding removal with a
                        // CryptographicException instead of returning text.
                        l_st = swStrm.ReadToEnd();
                    }
                }
            }


            return (l_st);
        }

    }

}
