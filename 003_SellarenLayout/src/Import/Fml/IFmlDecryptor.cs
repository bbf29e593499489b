namespace Sellaren.Layout.Import.Fml;

/// <summary>Turns a layout file's container into the plain stream <see cref="FmlSections"/> reads.</summary>
public interface IFmlDecryptor
{
    /// <summary>The plain layout the container holds.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The container could not be opened.</exception>
    byte[] Decrypt(byte[] container);
}
