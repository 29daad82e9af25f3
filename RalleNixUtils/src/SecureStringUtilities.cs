/*
 * Converts between plain strings and SecureString values, compares two SecureStrings character by
 * character, and shows a modal WinForms dialog that reads a password into a SecureString. Wherever
 * plaintext is copied to unmanaged memory, the buffer is zeroed and freed, either by a
 * guaranteed-cleanup delegate or by a finally block. The converters into SecureString return
 * read-only instances. ReadUsingDialog instead writes into the SecureString it is given, so that
 * instance must still be writable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.Remoting;
using ScsStrings;

namespace RalleNix.Utils
{
    public static class SecureStringUtilities
    {
        /// <summary>
        /// Returns true only when both strings have the same length and no character differs up to
        /// the first NUL in either copy. A null other throws ArgumentNullException; self is used
        /// directly, so a null self fails when its Length is read.
        /// </summary>
        public static unsafe bool IsEqualTo(this System.Security.SecureString self, System.Security.SecureString other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Equal lengths are what let the NUL-terminated loop below stand in for a full
            // comparison; without this check, "ab" and "abc" would compare equal.
            if (self.Length != other.Length)
            {
                return false;
            }

            IntPtr selfBstr = IntPtr.Zero;
            IntPtr otherBstr = IntPtr.Zero;
            bool equal = true;
            // The cleanup delegate runs whether or not the first delegate throws, so any BSTR that
            // was already created is zeroed and freed.
            RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(delegate (object obj)
            {
                selfBstr = Marshal.SecureStringToBSTR(self);
                otherBstr = Marshal.SecureStringToBSTR(other);
                char* selfChar = (char*)selfBstr;
                // BSTRs end in a NUL character, so the loop stops at the first terminator in
                // either copy. An embedded NUL would therefore end the comparison early.
                for (char* otherChar = (char*)otherBstr; *selfChar != '\0' && *otherChar != '\0'; selfChar++, otherChar++)
                {
                    if (*selfChar != *otherChar)
                    {
                        equal = false;
                        break;
                    }
                }
            }, delegate (object obj, bool isException)
            {
                // A BSTR can still be IntPtr.Zero here if a conversion threw before it was
                // assigned; only the buffers that were actually allocated are freed.
                if (selfBstr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(selfBstr);
                }
                if (otherBstr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(otherBstr);
                }
            }, null);
            return equal;
        }

        /// <summary>
        /// Copies the secret into a zeroed-on-free unmanaged buffer and builds an ordinary managed
        /// string from it. The returned string stays in managed memory until garbage collection.
        /// </summary>
        public static string ConvertToUnsecureString(this System.Security.SecureString securePassword)
        {
            if (securePassword == null)
                throw new ArgumentNullException("securePassword");

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Runs on both the return and the exception path, so the unmanaged plaintext copy
                // is overwritten before it is released.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Maps a null input to "" by default, or to null when nullable is true. Any other input is
        /// converted with ConvertToUnsecureString.
        /// </summary>
        public static string UnsecureString(System.Security.SecureString secure, bool nullable=false)
        {
            if (secure == null)
            {
                if (!nullable)
                    return "";
                return null;
            }
            return secure.ConvertToUnsecureString();
        }

        /// <summary>
        /// Passes null through unchanged; any other string becomes a read-only SecureString.
        /// </summary>
        public static System.Security.SecureString SecureString(string unsecure)
        {
            if (unsecure == null)
            {
                return null;
            }
            return unsecure.ConvertToSecureString();
        }

        /// <summary>
        /// Convert a string to a SecureString.
        /// SecureString allows for encrypting strings to work with in memory
        /// After use, the returned object should be disposed using the SecureString.Dispose() method to securely free the encrypted string
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static unsafe SecureString ConvertToSecureString(this string password, out int hash)
        {
            hash = 0;
            if (password == null)
                throw new ArgumentNullException("password");
            unsafe
            {
                // Pinning the string yields a stable char pointer for the SecureString(char*, int)
                // constructor, which copies password.Length characters from it.
                fixed (char* passwordChars = password)
                {
                    // The out value is the managed string's own GetHashCode, taken while the
                    // string is pinned.
                    hash = password.GetHashCode();
                    SecureString securestr = new SecureString(passwordChars, password.Length);
                    // Once read-only, the instance rejects Clear, AppendChar and SetAt, so it
                    // cannot be passed to ReadUsingDialog.
                    securestr.MakeReadOnly();
                    return securestr;
                }
            }
        }

        /// <summary>
        /// Convert a string to a SecureString.
        /// SecureString allows for encrypting strings to work with in memory
        /// After use, the returned object should be disposed using the SecureString.Dispose() method to securely free the encrypted string
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static SecureString ConvertToSecureString(this string password)
        {
            int hash = 0;
            return ConvertToSecureString(password, out hash);
        }

        /// <summary>
        /// Shows a modal prompt and returns Cancel, OK or Retry. On OK, password holds the typed
        /// text unless an existing value was kept. On Retry, password has been cleared because the
        /// confirmation did not match. password must be writable, since Clear and AppendChar throw
        /// on a read-only SecureString.
        /// </summary>
        public static DialogResult ReadUsingDialog(this System.Security.SecureString password,
                                                   string title,
                                                   string promptText,
                                                   bool confirm = false)
        {
            using Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            TextBox textBoxConfirm = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.PasswordChar = '•';
            textBoxConfirm.PasswordChar = '•';

            // An existing password is shown as eight masked characters whatever its real length.
            // Assigning Text in code leaves Modified false, and only user edits set it.
            if (!confirm && password.Length > 0)
            {
                textBox.Text = string.Empty.PadRight(8, '*');
            }

            buttonOk.Text = global::ScsStrings.Properties.Localised.OK;
            buttonCancel.Text = global::ScsStrings.Properties.Localised.Cancel;
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            textBoxConfirm.SetBounds(12, 72, 372, 20);

            // With a confirmation box, the buttons move down one row (108 instead of 72) and the
            // client height grows from 107 to 143, leaving the same bottom margin.
            buttonOk.SetBounds(228, confirm ? 108 : 72, 75, 23);
            buttonCancel.SetBounds(309, confirm ? 108 : 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor |= AnchorStyles.Right;
            textBoxConfirm.Anchor |= AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, confirm ? 143 : 107);
            if (confirm)
            {
                form.Controls.AddRange(new Control[] { label, textBox, textBoxConfirm, buttonOk, buttonCancel });
            }
            else
            {
                form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            }
            // The width is at least 300 and otherwise follows the auto-sized label: a label ending
            // at x=381 gives 391, while a short label still gives 300.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();

            if (dialogResult == DialogResult.Cancel)
                return dialogResult;

            // An untouched placeholder returns OK without clearing, so the stored password is
            // kept. Returning here is what stops the eight asterisks from becoming the password.
            if (!confirm && password.Length > 0 && !textBox.Modified)
                return DialogResult.OK; // the placeholder was left as it was: keep the password

            // Clearing happens before the match check, so a Retry result leaves password empty
            // rather than holding the previous value.
            password.Clear();
            if (confirm && textBoxConfirm.Text != textBox.Text)
                return DialogResult.Retry;

            // Only the first box is copied, one char at a time; in confirm mode it has just been
            // checked equal to the second box.
            for (int i = 0; i < textBox.Text.Length; i++)
            {
                password.AppendChar(textBox.Text[i]);
            }

            return DialogResult.OK;
        }
    }
}
