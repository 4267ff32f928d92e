/*
 * Lists the keyring backends; Unspecified is value zero, so default(Keyring) yields it.
 */
namespace Cyverix.LinuxClient.CredentialStorage;

public enum Keyring
{
    Unspecified,
    Gnome,
    KWallet
}
