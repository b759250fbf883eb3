/*
 * Encrypts and decrypts strings with AES and generates random passwords. Each AES call builds a
 * new BCEngine over a fresh AesEngine, using UTF-8 text and the shared PKCS7 padding. The result
 * is Base64 of ECB-mode blocks. NewPassword draws random bytes and returns them as Base64.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Security;
using System.Text;

namespace ObroZa.Client.Maui.Utils
{
  /// <summary>
  /// BouncyCastle 암호화
  /// </summary>
  public class BCCrypt
  {
    Encoding _encoding;

    /// <summary>
    /// Every engine this object creates is handed this same padding instance.
    /// </summary>
    IBlockCipherPadding _pkcs7Padding;

    #region [Constructor]

    public BCCrypt()
    {
      _encoding = Encoding.UTF8;

      _pkcs7Padding = new Pkcs7Padding();
    }

    #endregion

    #region [AES 양방향 암호화/복호화]

    /// <summary>
    /// AES OPERATION MODE : ECB/PKCS7
    /// </summary>
    /// <param name="plain">평문</param>
    /// <param name="key">키값</param>
    /// <param name="fips">FIPS사용여부</param>
    /// <returns></returns>
    public string AESEncryption(string plain, string key, bool fips)
    {
      // A new engine per call means no cipher state carries over from one call to the next.
      BCEngine engine = new BCEngine(new AesEngine(), _encoding);

      engine.SetPadding(_pkcs7Padding);

      return engine.Encrypt(plain, key);
    }

    /// <summary>
    /// AES OPERATION MODE : ECB/PKCS7
    /// </summary>
    /// <param name="cipher">암호문</param>
    /// <param name="key">키값</param>
    /// <param name="fips"> 사용여부</param>
    /// <returns></returns>
    public string AESDecryption(string cipher, string key, bool fips)
    {
      BCEngine engine = new BCEngine(new AesEngine(), _encoding);

      engine.SetPadding(_pkcs7Padding);

      return engine.Decrypt(cipher, key);
    }

    #endregion

    /// <summary>
    /// 신규 비밀번호 생성
    /// </summary>
    /// <returns></returns>
    public string NewPassword()
    {
      SecureRandom secureRandom = new SecureRandom();

      // 16 bytes encode to 24 Base64 characters, ending in two padding signs.
      byte[] buffer = new byte[16];

      secureRandom.NextBytes(buffer);

      return Convert.ToBase64String(buffer, 0, buffer.Length);
    }
  }
}
