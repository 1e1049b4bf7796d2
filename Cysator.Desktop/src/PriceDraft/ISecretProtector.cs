/*
 * Contract for turning plaintext bytes into protected bytes and back.
 */
namespace Cysator.Desktop.PriceDraft;

internal interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);

    byte[] Unprotect(byte[] ciphertext);
}
