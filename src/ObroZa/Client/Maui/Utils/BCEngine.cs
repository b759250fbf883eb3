/*
 * Runs a BouncyCastle block cipher in ECB mode over whole strings. Encrypt turns the text into
 * bytes with the given encoding, processes them in one DoFinal call and returns Base64. Decrypt
 * reverses those steps. Because DoEncryption rebuilds the padded cipher on every call, a
 * SetPadding call applies to the next Encrypt or Decrypt.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Paddings;
using System;

namespace ObroZa.Client.Maui.Utils
{
  public class BCEngine
  {
    readonly System.Text.Encoding _encoding = default;

    readonly IBlockCipher _blockCipher = default;

    /// <summary>
    /// Reassigned on every DoEncryption call, so it carries nothing between calls.
    /// </summary>
    PaddedBufferedBlockCipher _paddedBufferedBlockCipher = default;

    IBlockCipherPadding _padding = default;

    public BCEngine(IBlockCipher blockCipher, System.Text.Encoding encoding) 
    {
      _blockCipher = blockCipher;

      _encoding = encoding;
    }

    /// <summary>
    /// Sets the padding used for the final block.
    /// </summary>
    /// <param name="padding"></param>
    public void SetPadding(IBlockCipherPadding padding)
    {
      // A null argument leaves the earlier padding in place instead of clearing it.
      if (padding is not null)
      {
        _padding = padding;
      }
    }

    /// <summary>
    /// encrypted value(as string) = encrypted bytes encoded to Base64
    /// </summary>
    /// <param name="plain">The string to be encrypted.</param>
    /// <param name="key">The encrypt key.</param>
    /// <returns>encrypted value as string</returns>
    public string Encrypt(string plain, string key)
    {
      var plainBytes = _encoding.GetBytes(plain);

      var bytes = DoEncryption(true, plainBytes, key);

      return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Decrypts the value.
    /// </summary>
    /// <param name="cipher"></param>
    /// <param name="key">The decryption key.</param>
    /// <returns></returns>
    public string Decrypt(string cipher, string key)
    {
      // Text that is not valid Base64 throws FormatException here, before any cipher work.
      var cipherBytes = System.Convert.FromBase64String(cipher);

      var bytes = DoEncryption(false, cipherBytes, key);

      return _encoding.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Does the actual encryption/decryption, returning the result as a byte array.
    /// pads the final block if necessary
    /// </summary>
    /// <param name="forEncryption"></param>
    /// <param name="inBytes">The byte array to process</param>
    /// <param name="key">The encryption key</param>
    /// <returns></returns>
    byte[] DoEncryption(bool forEncryption, byte[] inBytes, string key)
    {
      byte[] returnBytes = default;
      
      try
      {
        // With no padding set, the PaddedBufferedBlockCipher constructor uses its own default
        // padding.
        _paddedBufferedBlockCipher = (_padding is null) ? new PaddedBufferedBlockCipher(new Org.BouncyCastle.Crypto.Modes.EcbBlockCipher(_blockCipher)) : new PaddedBufferedBlockCipher(new Org.BouncyCastle.Crypto.Modes.EcbBlockCipher(_blockCipher), _padding);

        // The key is encoded the same way as the data, so its encoded length must suit the cipher:
        // 16, 24 or 32 bytes for AES. For example, a 16-character ASCII key gives 16 bytes and
        // selects AES-128.
        var cipherParams = new KeyParameter(_encoding.GetBytes(key));

        // Initialize the cipher for encryption or decryption
        _paddedBufferedBlockCipher.Init(forEncryption, cipherParams);

        returnBytes = _paddedBufferedBlockCipher.DoFinal(inBytes);
      }
      catch (CryptoException ex)
      {
        // Rethrows as a new CryptoException that carries only the original message.
        throw new CryptoException(ex.Message);
      }
      
      return returnBytes;
    }
  }
}
