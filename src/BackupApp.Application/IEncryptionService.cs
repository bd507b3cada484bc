/*
 * Password-based encryption and decryption that read one stream and write the result to another.
 */
namespace BackupApp.Application;

public interface IEncryptionService
{
    Task EncryptAsync(Stream source, Stream destination, string password, CancellationToken cancellationToken);

    Task DecryptAsync(Stream source, Stream destination, string password, CancellationToken cancellationToken);
}
