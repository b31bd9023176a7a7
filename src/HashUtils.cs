/*
 * Provides one shared instance that turns text into lowercase hex SHA-256 digests of its UTF-8
 * bytes. The array overload concatenates its elements and hashes the joined string. Cipher uses
 * these digests as the data it signs and verifies.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// 認証ハッシュユーティリティクラス
	/// </summary>
	public sealed class HashUtils
	{
		/// <summary>
		/// ハッシュユーテｨリティのインスタンス
		/// </summary>
		private static HashUtils instance = null;

		/// <summary>
		/// ロック資源
		/// </summary>
		private static object syncRoot = new Object();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		private HashUtils()
		{
		}

		/// <summary>
		/// ハッシュユーテｨリティのインスタンスを取得する。
		/// </summary>
		/// <returns>ハッシュユーテｨリティのインスタンス</returns>
		public static HashUtils GetInstance
		{
			get
			{
				// Double-checked locking: the inner test stops two threads that both saw null from
				// creating two instances.
				if (instance == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
						{
							instance = new HashUtils();
						}
					}
				}
				return instance;
			}
		}

		
		/// <summary>
		/// ダイジェストを算出する
		/// </summary>
		/// <param name="datas">ダイジェスト元データ</param>
		/// <returns>文字列のダイジェスト値</returns>
		public String GetDigest(String[] datas)
		{
			// A null or empty array yields an empty string, and no hash is computed.
			if (datas == null || datas.Length == 0)
			{
				return string.Empty;
			}

			StringBuilder buf = new StringBuilder();
			foreach (String data in datas)
			{
				buf.Append(data);
			}
			return GetDigest(buf.ToString());
		}

		/// <summary>
		/// ダイジェストを算出する
		/// </summary>
		/// <param name="data">ダイジェスト元データ</param>
		/// <returns>文字列のダイジェスト値</returns>
		public string GetDigest(string data)
		{
			if (Util.IsNull(data))
			{
				return string.Empty;
			}

			var sha256 = new SHA256Managed();
			// BitConverter gives "AB-CD-..." in uppercase, so lowering it and removing the hyphens
			// yields 64 lowercase hex characters.
			return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLower().Replace("-", "");
		}
	}
}
