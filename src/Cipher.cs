/*
 * Encryption and Decryption are inverses built on one layout: a gzip-compressed block holding the
 * RSA-encrypted AES key, then the 16-byte IV, then the AES-CBC ciphertext, all Base64 encoded.
 * Encryption first signs the request digest with the merchant certificate's private key and
 * appends it as "&signedDigest=", then encrypts under a fresh AES key wrapped with the server
 * certificate's public key. Decryption unwraps the key with the merchant private key, decrypts,
 * splits off the signature and verifies it with the server certificate. Every failure in each
 * method is wrapped in MdkLocalException with its own code.
 */
using log4net;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// 暗号・復号を行うcipherメソッドを持つクラス
	/// </summary>
	public class Cipher
	{
		/// <summary>
		/// 暗号鍵ビットサイズ
		/// </summary>
		private const int KEY_SIZE = 256;

		/// <summary>
		/// 暗号鍵バイトサイズ
		/// </summary>
		private const int KEY_BYTE_SIZE = 32;

		/// <summary>
		/// ブロックビットサイズ
		/// </summary>
		private const int BLOCK_SIZE = 128;

		/// <summary>
		/// ブロックバイトサイズ
		/// </summary>
		private const int BLOCK_BYTE_SIZE = 16;

		/// <summary>
		/// RSA鍵長
		/// </summary>
		private const int RSA_KEY_LENGTH = 128;

		/// <summary>
		/// ロガー
		/// </summary>
		public ILog logger = LogManager.GetLogger(typeof(Cipher));

		/// <summary>
		/// 暗号符号化
		/// </summary>
		/// <param name="request">リクエスト文字列</param>
		/// <returns>暗号化した結果(文字列)</returns>
		public string Encryption(string request)
		{
			try
			{

				// A null request goes to the catch below and so comes out as MA04 like any other
				// failure.
				if (Util.IsNull(request)) throw new NullReferenceException();

				//リクエストをUTF8バイト配列へエンコード(型変換)
				byte[] requestBytes = Encoding.UTF8.GetBytes(request);
				//ダイジェスト算出
				byte[] digestBytes = Encoding.UTF8.GetBytes(HashUtils.GetInstance.GetDigest(request));

				//署名用Cert取得
				X509Certificate2 signCert = new X509Certificate2(MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_MDK_CERT_FILE), MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_MDK_CERT_PASSWORD), X509KeyStorageFlags.Exportable);
				// RSA_KEY_LENGTH * 8 gives 1024 bits, but the key is then replaced by the
				// certificate's private key through FromXmlString.
				using (RSACryptoServiceProvider rsaSign = new RSACryptoServiceProvider(RSA_KEY_LENGTH * 8))
				{
					//署名用鍵設定
					rsaSign.FromXmlString(signCert.PrivateKey.ToXmlString(true));

					//署名
					byte[] signDigest = rsaSign.SignData(digestBytes, "SHA1");
					//リクエストに条件付加
					request = request + "&signedDigest=" + Util.ToBase64(signDigest);
				}

				//リクエストをUTF8バイト配列へエンコード(型変換)
				requestBytes = Encoding.UTF8.GetBytes(request);

                //リクエスト暗号化
                RijndaelManaged rmAES = new RijndaelManaged();
                rmAES.GenerateKey();
                rmAES.GenerateIV();
                rmAES.Mode = CipherMode.CBC;
                rmAES.Padding = PaddingMode.PKCS7;
                rmAES.KeySize = KEY_SIZE;
                rmAES.BlockSize = BLOCK_SIZE;
                byte[] encBody = null;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, rmAES.CreateEncryptor(rmAES.Key, rmAES.IV), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(requestBytes, 0, requestBytes.Length);
                        cryptoStream.FlushFinalBlock();
                    }
                    encBody = memoryStream.ToArray();
                }

                // The AES output is prefixed with its IV so Decryption can read it back. For
                // example, a 20-byte request pads under PKCS7 to 32 bytes, giving 16 + 32 = 48
                // bytes.
                byte[] encRequestBytes = new byte[rmAES.IV.Length + encBody.Length];
                Array.Copy(rmAES.IV, 0, encRequestBytes, 0, rmAES.IV.Length);
                Array.Copy(encBody, 0, encRequestBytes, rmAES.IV.Length, encBody.Length);


				//暗号鍵暗号化
				X509Certificate2 encCert = new X509Certificate2(MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_SVR_CERT_FILE));
				byte[] encKeyBytes = null;
				using (RSACryptoServiceProvider rsaEnc = (RSACryptoServiceProvider)encCert.PublicKey.Key)
				{
					// false selects PKCS#1 v1.5 padding. The result is as long as the server key's
					// modulus, and Decryption expects 128 bytes, a 1024-bit key.
					encKeyBytes = rsaEnc.Encrypt(rmAES.Key, false);
				}

				//Gzip圧縮
				byte[] reqBytes = null;
				using (MemoryStream compressStream = new MemoryStream())
				{
					using (GZipStream gzipStream = new GZipStream(compressStream, CompressionMode.Compress))
					{
						// The wrapped key and the IV plus ciphertext are joined and compressed as
						// one buffer, and Decryption splits them at RSA_KEY_LENGTH.
						byte[] body = new byte[encKeyBytes.Length + encRequestBytes.Length];
						Array.Copy(encKeyBytes, 0, body, 0, encKeyBytes.Length);
						Array.Copy(encRequestBytes, 0, body, encKeyBytes.Length, encRequestBytes.Length);
						gzipStream.Write(body, 0, body.Length);
					}
					// ToArray runs after the GZipStream is disposed, so the gzip trailer has been
					// written. MemoryStream.ToArray still works on a closed stream.
					reqBytes = compressStream.ToArray();
				}
				return Util.ToBase64(reqBytes);

			}
			catch (Exception e)
			{
				// MA04 is ENCRYPTION_ERROR, and the original exception is kept as the inner
				// exception.
				throw new MdkLocalException(e, "MA04", null);
			}
		}

		/// <summary>
		/// リターン結果復号
		/// </summary>
		/// <param name="encStr">暗号化文字列</param>
		/// <returns>復号した結果(文字列)</returns>
		public string Decryption(string encStr)
		{
			try
			{
				if (Util.IsNull(encStr)) throw new NullReferenceException();
				//Base64解凍
				byte[] data = Util.FromBase64(encStr);

				//Gzip解凍
				byte[] gzipDecByte;
				using (MemoryStream inMemory = new MemoryStream(data))
				using (GZipStream gzip = new GZipStream(inMemory, CompressionMode.Decompress))
				{
					// The decompressed size is not known ahead, so the data is copied in 1024-byte
					// chunks until Read returns 0.
					byte[] buffer = new byte[1024];
					int readBytes;
					using (MemoryStream outMemory = new MemoryStream())
					{
						while ((readBytes = gzip.Read(buffer, 0, buffer.Length)) > 0)
						{
							outMemory.Write(buffer, 0, readBytes);
						}
						gzipDecByte = outMemory.ToArray();
					}
				}

				byte[] encKeyBytes = new byte[RSA_KEY_LENGTH];
				// Input under 128 bytes after decompression makes this length negative. The
				// constructor then throws, and the catch turns it into MA06.
				byte[] encRequestBytes = new byte[gzipDecByte.Length - RSA_KEY_LENGTH];
				Array.Copy(gzipDecByte, 0, encKeyBytes, 0, encKeyBytes.Length);
				Array.Copy(gzipDecByte, RSA_KEY_LENGTH, encRequestBytes, 0, encRequestBytes.Length);

				//サーバ暗号化Key復号
				X509Certificate2 certDecKey = new X509Certificate2(MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_MDK_CERT_FILE), MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_MDK_CERT_PASSWORD), X509KeyStorageFlags.Exportable);
				byte[] decodeEncKey;
				using (RSACryptoServiceProvider rsaDecKey = (RSACryptoServiceProvider)certDecKey.PrivateKey)
				{
					// false selects PKCS#1 v1.5, the same padding Encryption uses to wrap the key.
					decodeEncKey = rsaDecKey.Decrypt(encKeyBytes, false);
				}


				//ヘッダ抽出
				var rmAES = new RijndaelManaged();
                rmAES.Mode = CipherMode.CBC;
                rmAES.Padding = PaddingMode.PKCS7;
                rmAES.KeySize = KEY_SIZE;
                rmAES.BlockSize = BLOCK_SIZE;
                rmAES.GenerateKey();
                rmAES.GenerateIV();
                // Only IV.Length (16 for a 128-bit block) is taken from rmAES here.
                // CreateDecryptor receives the unwrapped key and these header bytes instead.
                byte[] headerByte = new byte[rmAES.IV.Length];
				Array.Copy(encRequestBytes, 0, headerByte, 0, headerByte.Length);
				byte[] decodeByte = null;
				using (MemoryStream memoryStream = new MemoryStream())
				{
					using (CryptoStream cryptoStream = new CryptoStream(memoryStream, rmAES.CreateDecryptor(decodeEncKey, headerByte), CryptoStreamMode.Write))
					{
						// Decryption starts after the 16 IV bytes, so only the ciphertext goes
						// through the decryptor.
						cryptoStream.Write(encRequestBytes, headerByte.Length, encRequestBytes.Length - headerByte.Length);
						cryptoStream.FlushFinalBlock();
					}
					decodeByte = memoryStream.ToArray();
				}

				string responseStr = Encoding.UTF8.GetString(decodeByte);

				//署名付電文の分離
				string signedDigestString = "&signedDigest=";
				// The split is made at the first "&signedDigest=". If the marker is missing,
				// IndexOf returns -1, Substring throws, and the result is MA06.
				string orgStr = responseStr.Substring(0, responseStr.IndexOf(signedDigestString));
				string signStr = responseStr.Substring(responseStr.IndexOf(signedDigestString) + signedDigestString.Length);
				//ダイジェスト算出
				byte[] digestBaseBytes = Encoding.UTF8.GetBytes(HashUtils.GetInstance.GetDigest(orgStr));
				//署名用Cert取得
				X509Certificate2 certEnc = new X509Certificate2(MerchantContext.Config.GetValue(MerchantConfig.BODY_ENCRYPT_SVR_CERT_FILE));
				using (var rsaEnc = certEnc.PublicKey.Key as RSACryptoServiceProvider)
				{
					// This is the counterpart of the signing step: the UTF-8 bytes of the hex
					// SHA-256 digest of the message body are checked with SHA1 against the server
					// certificate's public key.
					if (!rsaEnc.VerifyData(digestBaseBytes, "SHA1", Util.FromBase64(signStr)))
					{
						throw new Exception("データが改竄されています");
					}
				}
				return orgStr;
			}
			catch (Exception e)
			{
				// MA06 is DECRYPTION_ERROR, and a failed signature check ends up here too.
				throw new MdkLocalException(e, "MA06", null);
			}
		}
	}
}
