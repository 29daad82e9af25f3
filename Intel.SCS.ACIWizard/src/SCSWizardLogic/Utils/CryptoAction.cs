/*
 * Names the two directions of a cryptographic operation: encrypt or decrypt.
 */
namespace SCSWizardLogic.Utils
{
		 public enum CryptoAction
		 {
			ActionEncrypt,
			ActionDecrypt
		 }
}
