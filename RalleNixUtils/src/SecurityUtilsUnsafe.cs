/*
 * Generates random passwords that cover four character groups, hashes a SecureString to a Base64
 * SHA-256 digest, encrypts and decrypts SecureString contents with RSA-OAEP, compares
 * SecureStrings and checks password complexity. Each operation that exposes plaintext, whether in
 * unmanaged memory or in byte and char arrays, runs inside ExecuteCodeWithGuaranteedCleanup. Its
 * cleanup delegate zeroes those buffers even when an exception is thrown. SecStringToRSA and
 * RSAToSecString form a round trip, since both use UTF-16 bytes and OAEP padding. Results that are
 * built from char arrays come back as read-only SecureStrings.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace RalleNix.Utils
{
    public static class SecurityUtilsUnsafe
    {
        /// <summary>
        /// The characters are laid out as consecutive groups whose sizes must match
        /// CharsGroupSizes: 10 digits, 26 uppercase letters, 26 lowercase letters and 28 symbols,
        /// 90 in all.
        /// </summary>
        static readonly char[] AllChars = @"0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz~!@#$%^&*()-+=[]{}\|;'`<>./?".ToCharArray();
        /// <summary>
        /// Each entry is the length of one contiguous slice of AllChars, in order. The generator
        /// walks these slices with a running offset, so the sizes must sum to AllChars.Length.
        /// </summary>
        static readonly int[] CharsGroupSizes = new int[] { 10, 26, 26, 28 };

        /// <summary>
        /// Generating a Password that meets the complexity rules is more complicated than it seems.
        /// The complexity rules require at least one character from each group: Upper case + Lower case + Number + Special character
        /// So this takes one character from each group first, then fills the bulk of the length from the full list of legal characters
        /// shuffling the order around and ending up a word of the desired length.
        /// Written to be as deterministic in time as possible so that looking at timing can not help derive the actual password.
        /// </summary>
        /// <param name="len"></param>
        /// <returns></returns>
        public static SecureString GenerateRandomStrongPassword(int len)
        {
            using RNGCryptoServiceProvider cryptoProvider = new RNGCryptoServiceProvider();
            SecureString password = new SecureString();
            // One random byte is used per character, plus two per group: one picks a position and
            // one picks a character. For len 12 that is 20 bytes, with indices 12 to 19 used by
            // the group step.
            byte[] bytes = new byte[len + CharsGroupSizes.Length * 2];
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
            {
                cryptoProvider.GetBytes(bytes);

                int j = 0;
                // Each byte maps to a character by modulo 90, so every position first gets a
                // character drawn from the whole set.
                for (j = 0; j < len; j++)
                    password.AppendChar(AllChars[bytes[j] % AllChars.Length]);

                System.Diagnostics.Debug.Assert(password.Length == len);

                // Positions are removed once used, so each group overwrites a different position
                // and no group's guaranteed character replaces another's. len must be at least 4;
                // with fewer positions the list empties and the modulo divides by zero.
                var remainingOptions = Enumerable.Range(0, len).ToList();
                int firstOfNextGroup = 0;
                foreach (int groupSize in CharsGroupSizes)
                {
                    var options = AllChars.Skip(firstOfNextGroup).Take(groupSize).ToArray();
                    // The same byte chooses the position and its index for removal. For example,
                    // byte 25 with 12 remaining positions takes the entry at index 1.
                    var option = remainingOptions[bytes[j] % remainingOptions.Count];
                    remainingOptions.RemoveAt(bytes[j] % remainingOptions.Count); j++;
                    // The second byte picks within the current group's slice, so the replaced
                    // position is certain to hold a character from that group. The returned
                    // SecureString is not made read-only.
                    password.SetAt(option, options[bytes[j] % groupSize]); j++;
                    firstOfNextGroup += groupSize;
                }

            }, (obj, isException) =>
            {
                // Only the random bytes are cleared here; the password itself is handed to the
                // caller.
                Array.Clear(bytes, 0, bytes.Length);
            }, null);
            return password;
        }

        public static SecureString ComputeSHA256Hash(SecureString input)
        {
            return ComputeSHA256Hash(input, false);
        }

        public static SecureString ComputeSHA256HashLegacy(SecureString input)
        {
            return ComputeSHA256Hash(input, true);
        }

        private static SecureString ComputeSHA256Hash(SecureString input, bool legacy)
        {
            SecureString computedHashStr= new SecureString();
            using SHA256 sha = new SHA256Cng();

            // Legacy mode copies one byte per character from an ANSI buffer, while the normal mode
            // copies two bytes per character from UTF-16. The two modes therefore hash different
            // bytes for the same input.
            int inLen = (legacy ? input.Length : input.Length * 2);
            // Assuming Unicode (UTF-16)
            byte[] inputBytes = new byte[inLen];
            byte[] computeHashBytes= new byte[sha.HashSize / 8];
            // This initial 64-char buffer is replaced in the body by the Base64 text of the
            // 32-byte hash, which is 44 characters including padding; cleanup clears whichever
            // array is held at that point.
            char[] base64Chars = new char[computeHashBytes.Length * 2]; // Base-64 with padding requires 44 for 256bit / 32 byte hash

            IntPtr unmanagedString = IntPtr.Zero;

            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
                {
                    // The pointer is assigned before the copy, so if the copy or the hash fails,
                    // the cleanup delegate can still release the buffer with the matching Ansi or
                    // Unicode free.
                    unmanagedString = legacy ? Marshal.SecureStringToGlobalAllocAnsi(input) : Marshal.SecureStringToGlobalAllocUnicode(input); // unmanagedString contains the password
                    Marshal.Copy(unmanagedString, inputBytes, 0, inputBytes.Length);
                    computeHashBytes= sha.ComputeHash(inputBytes);
                    // The digest is returned as Base64 text inside a read-only SecureString rather
                    // than as raw bytes.
                    base64Chars = Convert.ToBase64String(computeHashBytes).ToCharArray();
                    computedHashStr = ConvertToSecureString(base64Chars);
                },
                (obj, isException) =>
                {
                    // Clean up
                    Array.Clear(inputBytes, 0, inputBytes.Length);
                    Array.Clear(computeHashBytes, 0, computeHashBytes.Length);
                    Array.Clear(base64Chars, 0, base64Chars.Length);

                    if (unmanagedString != IntPtr.Zero)
                    {
                        if (legacy)
                            Marshal.ZeroFreeGlobalAllocAnsi(unmanagedString);
                        else
                            Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString); // securerly erases memory
                    }
                },
                null);
            
            return computedHashStr;
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of input with the given public key and returns the ciphertext,
        /// or null for a null input. With OAEP padding, a 2048-bit key accepts at most 214 bytes,
        /// which is 107 characters; longer input makes Encrypt throw.
        /// </summary>
        public static byte[] SecStringToRSA(SecureString input, RSAParameters publicKey)
        {
            if (input == null)
            {
                return null;
            }
            // Two bytes per character match the UTF-16 layout that
            // SecureStringToGlobalAllocUnicode produces, so the terminator is not copied.
            byte[] inputBytes = new byte[input.Length * 2];
            IntPtr unmanagedString = IntPtr.Zero;
            byte[] output = null;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(input); // unmanagedString contains the password
                Marshal.Copy(unmanagedString, inputBytes, 0, inputBytes.Length);

                using var RSAalg = new RSACryptoServiceProvider();
                RSAalg.ImportParameters(publicKey);
                // The true argument selects OAEP padding, which RSAToSecString must also use to
                // decrypt.
                output = RSAalg.Encrypt(inputBytes, true);
            },
                (obj, isException) =>
                {
                    // Clean up
                    Array.Clear(inputBytes, 0, inputBytes.Length);

                    if (unmanagedString != IntPtr.Zero)
                        Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString); // securerly erases memory
                },
                null);
            return output;
        }

        /// <summary>
        /// Reverses SecStringToRSA. It decrypts with the private key held by rsa, decodes the bytes
        /// as UTF-16 and returns a read-only SecureString, or null for null input.
        /// </summary>
        public static SecureString RSAToSecString(byte[] input, RSACryptoServiceProvider rsa)
        {
            if (input == null)
            {
                return null;
            }
            SecureString roundTripString = new SecureString();
            byte[] decryptedPassword = null;
            char[] chars = null;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
                {
                    decryptedPassword = rsa.Decrypt(input, true);
                    chars = Encoding.Unicode.GetChars(decryptedPassword);
                    // chars is kept in a captured variable so the cleanup delegate can zero it
                    // after the SecureString has copied its contents.
                    roundTripString = ConvertToSecureString(chars);
                },
                (obj, isException) =>
                {
                    // Clean up
                    if (decryptedPassword != null)
                        Array.Clear(decryptedPassword, 0, decryptedPassword.Length);
                    if (chars != null)
                    {
                        Array.Clear(chars, 0, chars.Length);
                    }
                }, null);
            return roundTripString;
        }

        /// <summary>
        /// Behaves like IsEqualTo but checks both arguments for null. It returns false on a length
        /// mismatch before any unmanaged copy is made.
        /// </summary>
        public static unsafe bool SecureStringEqual(SecureString s1, SecureString s2)
        {
            if (s1 == null)
                throw new ArgumentNullException("s1");
            if (s2 == null)
                throw new ArgumentNullException("s2");
            if (s1.Length != s2.Length)
                return false;
            IntPtr bstr1 = IntPtr.Zero;
            IntPtr bstr2 = IntPtr.Zero;
            bool eq = true;
            
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
            {
                bstr1 = Marshal.SecureStringToBSTR(s1);
                bstr2 = Marshal.SecureStringToBSTR(s2);

                char* ch1 = (char*)bstr1.ToPointer();
                char* ch2 = (char*)bstr2.ToPointer();

                // The comparison ends at the first NUL in either BSTR. Because the lengths are
                // already equal, this covers every character unless one string contains an
                // embedded NUL.
                for (; *ch1 != 0 && *ch2 != 0; ch1++, ch2++)
                {
                    if (*ch1 != *ch2)
                    {
                        eq = false;
                        break;
                    }
                }
            }, (obj, isException) =>
            {
                // Cleanup
                if (bstr1 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr1);
                if (bstr2 != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr2);
            }, null);
            return eq;
        }

        /// <summary>
        /// Returns true when the text has a digit, an uppercase letter, a lowercase letter, a
        /// listed symbol and at least 8 characters. For example, "Passw0rd!" passes, while
        /// "Passw0rd" fails for lack of a symbol; a null input returns false.
        /// </summary>
        public static unsafe bool SecurePasswordCheck(SecureString passwordToCheck)
        {
            if (passwordToCheck == null)
                return false;
            bool ok = false;

            IntPtr passPtr = IntPtr.Zero;
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup((obj) =>
            {
                passPtr = Marshal.SecureStringToBSTR(passwordToCheck);
                if (passPtr == IntPtr.Zero)
                {
                    ok = false;
                    return;
                }
                bool hasNumber = false;
                bool hasSymbol = false;
                bool hasUpper = false;
                bool hasLower = false;
                int passwordLength = 0;
                char* ch = (char*)passPtr.ToPointer();

                // Each character counts toward only the first matching class in the order digit,
                // upper, lower, symbol. char.IsUpper and char.IsLower are Unicode-aware, and the
                // symbol list is searched as plain characters, including its bracket and backslash
                // characters.
                for (; *ch != 0; ch++)
                {
                    passwordLength++;
                    if (char.IsDigit(*ch))
                        hasNumber = true;
                    else if (char.IsUpper(*ch))
                        hasUpper = true;
                    else if (char.IsLower(*ch))
                        hasLower = true;
                    else if ((@"[~!@#$%^&*()-+=\[\]{}\\|;'`<>./?]").IndexOf(*ch) >= 0)
                        hasSymbol = true;
                }
                // The length counted here stops at the first NUL, so it can be shorter than
                // passwordToCheck.Length.
                ok = hasNumber && hasSymbol && hasUpper && hasLower && (passwordLength >= 8);
            }, (obj, isException) =>
            {
                // Cleanup
                if (passPtr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(passPtr);
            }, null);

            return ok;
        }

        /// <summary>
        /// Copies each character into a new SecureString and then seals it. Callers above use this
        /// so that the temporary char arrays can be cleared right afterwards.
        /// </summary>
        public static SecureString ConvertToSecureString(this char[] input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }
    }
}
