/*
 * Authentication and integrity helpers for the merchant side. They cover the tripartite auth
 * token, SHA-1 signing and verification, HMAC-SHA256 checks of server responses, and packing and
 * unpacking of the Base64 MERCHANT_DATA field. The merchant ID and keys are read from
 * MerchantContext.Config at call time, so results follow the calling thread's configuration.
 * CreateMerchantData signs the URL-encoded pair string with Sign and prefixes the signature.
 * AnalyzeMerchantData splits the two apart and checks them through VerifySign, and every digest
 * comparison goes through EqualsInFixedTime.
 */
using System;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

using System.Security.Cryptography;
using System.Web;
using log4net;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// 認証時の共通処理を実装するクラス
	/// </summary>
	public class MerchantUtility
	{
        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(Transaction));

		/// <summary>
		/// MERCHANT_DATAエンコード文字コード
		/// </summary>
		private const string MD_ENCODE_CHARSET = "UTF-8";

		/// <summary>
		/// MERCHANT_DATAセパレータ
		/// </summary>
		private const string MD_SEPARATOR = "&";

		/// <summary>
		///  MERCHANT_DATAペアセパレータ
		/// </summary>
		private const string MD_PAIR_SEPARATOR = "=";

		/// <summary>
		/// 車載器マルチ決済決済認証用のHash値を作成する。
		/// </summary>
		/// <returns>車載器マルチ決済決済認証用のHash値</returns>
		public static string GetTripartiteAuthHash()
		{
			// Every failure, including a missing ID or key thrown as a bare Exception, is logged
			// and turned into a null result.
			try
			{
				String merchantCCID = MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_CC_ID);
				if(Util.IsNull(merchantCCID))
				{
					throw new Exception();
				}

				String reqDate = Util.GetSysDate();

				String secretKey = MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY);
				if(Util.IsNull(secretKey))
				{
					throw new Exception();
				}

				// The digest covers the ID, the request time from Util.GetSysDate and the secret
				// key. The token itself carries only the ID, the time and the digest.
				String mhash = HashUtils.GetInstance.GetDigest(new String[]{merchantCCID, reqDate, secretKey});

				// Token shape: ToBase64(ID) + '-' + ToBase64(time) + '-' + ToBase64(digest).
				return new StringBuilder()
				           .Append(Util.ToBase64(merchantCCID)).Append('-')
				           .Append(Util.ToBase64(reqDate)).Append('-')
				           .Append(Util.ToBase64(mhash)).ToString();
			}
			catch(Exception ex)
			{
				logger.Error("Error has occurred in GetTripartiteAuthHash() MerchantConfig is not correct.");
				return null;
			}
		}
		/// <summary>
		/// デジタル署名の検証を行います。
		/// </summary>
		/// <param name="value">変更されていない可能性のあるデータ</param>
		/// <param name="key">MERCHANT_CC_IDに対応した共通鍵</param>
		/// <param name="originalDigest">検証される署名</param>
		/// <returns>署名の検証に成功した場合はtrue</returns>
		public static bool VerifySign(string value, string key, string originalDigest)
		{
			// 認証署名情報が指定されていない場合チェックしない
			if(Util.IsNull(originalDigest))
				return false;

			// 認証署名情報の検証
			string sign = Sign(value, key);

			// A null signature from Sign, as when MERCHANT_CC_ID is unset, makes EqualsInFixedTime
			// return false.
			if(EqualsInFixedTime(originalDigest, sign))
				// 認証署名フォーマットが一致すればOKとする
				return true;

			return false;
		}

		/// <summary>
		/// デジタル署名を作成するメソッド
		/// </summary>
		/// <param name="value">署名データ</param>
		/// <param name="key">共通キー</param>
		/// <returns>署名の作成結果</returns>
		public static string Sign(string value, string key)
		{
			//大切なmerchantCCIDがない場合は返却しない。
			String merchantCCID = MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_CC_ID);
			// A null return signals that the merchant ID is missing. VerifySign then fails because
			// of it.
			if(Util.IsNull(merchantCCID))
			{
				logger.Error("Error has occurred in Sign() MerchantConfig is not correct.");
				return null;
			}

			// The signed text is "ID:key:value"; ID "M1", key "k" and value "a=1" give "M1:k:a=1".
			StringBuilder strVal = new StringBuilder(merchantCCID).Append(":")
				.Append(key).Append(":")
				.Append(value);

			SHA1Managed sha1 = new SHA1Managed();
			// SHA-1 over the UTF-8 bytes. BitConverter yields "AB-CD-...", which is lowercased and
			// stripped of dashes to 40 hex characters.
			return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(strVal.ToString()))).ToLower().Replace("-", "");
		}

		/// <summary>
		/// サーバーからの応答パラメータをチェックする
		/// 
		/// 共通秘密鍵を使用して、HMACSHA256を使用してメッセージをチェック
		/// Redirectの場合（DebitPayment, AuthorizePayment）適用
		/// </summary>
		/// <param name="msgBody"></param>
		/// <param name="sContentHmac"></param>
		/// <returns></returns>
		public static bool CheckMessage(string msgBody, string sContentHmac)
		{
			//パラメータチェック
			if (Util.IsNull(msgBody) || Util.IsNull(sContentHmac))
			{
				return false;
			}

			//受信データの判定
			string sNsk = ";v=";
			// Takes everything after the first ";v=", so "x;s=abc;v=0f1e" gives "0f1e". A header
			// without ";v=" fails the check.
			int iPos = sContentHmac.IndexOf(sNsk);
			if (iPos < 0)
			{
				return false;
			}
			string sHmac = sContentHmac.Substring(iPos + sNsk.Length);

			//計算したHmac(共通秘密鍵を使用してのHmac)を計算する
			byte[] bData = Encoding.UTF8.GetBytes(msgBody);
			
			// MERCHANT_SECRET_KEY is read as hex and decoded by HexStringToBytes into the raw HMAC
			// key.
			HMACSHA256 oHmac = new HMACSHA256(HexStringToBytes(MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY)));
			byte[] buf = oHmac.ComputeHash(bData);

			// The computed digest is lowercased and compared case-sensitively, so a received value
			// in uppercase hex does not match.
			string sDigest = BytesToHexString(buf).ToLower();

			//受信データの値チェック
			if (Util.IsNull(sDigest) || !EqualsInFixedTime(sDigest, sHmac))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// サーバーからの応答パラメータをチェックする。
		/// 
		/// [取引参照]画面やPayNowIDや[共通]スクレイピングに対応するため
		/// 引数にsecretkeyを指定することができるようにする。
		/// 個別に共通秘密鍵を使用して、HMACSHA256を使用してメッセージをチェック
		/// </summary>
		/// <param name="secretKey"></param>
		/// <param name="msgBody"></param>
		/// <param name="sContentHmac"></param>
		/// <returns></returns>
		public static bool CheckMessage(string secretKey, string msgBody, string sContentHmac)
		{
			//パラメータチェック
			if (Util.IsNull(secretKey) || Util.IsNull(msgBody) || Util.IsNull(sContentHmac))
			{
				return false;
			}

			//受信データの判定
			string sNsk = ";v=";
			int iPos = sContentHmac.IndexOf(sNsk);
			if (iPos < 0)
			{
				return false;
			}
			string sHmac = sContentHmac.Substring(iPos + sNsk.Length);

			//計算したHmac(共通秘密鍵を使用してのHmac)を計算する
			byte[] bData = Encoding.UTF8.GetBytes(msgBody);

            // Same check as the two-argument overload, but keyed by the caller's hex secret
            // instead of the configured one.
            HMACSHA256 oHmac = new HMACSHA256( HexStringToBytes( secretKey));
			byte[] buf = oHmac.ComputeHash(bData);

			string sDigest = BytesToHexString(buf).ToLower();

			//受信データの値チェック
			if (Util.IsNull(sDigest) || !EqualsInFixedTime(sDigest, sHmac))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// ヘッダのsecret値を返却する
		/// </summary>
		/// <param name="sContentHmac"></param>
		/// <returns></returns>
		public static string getSecret(string sContentHmac)
		{
			//パラメータの設定
			if (Util.IsNull(sContentHmac))
			{
				return "";
			}

			//Secretの抽出
			string sSNsk = ";s=";
			string sVNsk = ";v=";
			int iPosS = sContentHmac.IndexOf(sSNsk);
			int iPosV = sContentHmac.IndexOf(sVNsk);
			if (iPosS == -1 || iPosV == -1)
			{
				return "";
			}
			// Returns the text between ";s=" and ";v=". For "a;s=abc;v=def" the start is 4 and the
			// length is 7-1-3 = 3, giving "abc". If ";v=" comes first, the length is negative and
			// Substring throws ArgumentOutOfRangeException.
			return sContentHmac.Substring((iPosS + sSNsk.Length), (iPosV - iPosS - sSNsk.Length));

		}

		/// <summary>
		/// 文字列を内容に依存しない処理時間で比較する。
		/// </summary>
		/// <param name="a">比較対象1</param>
		/// <param name="b">比較対象2</param>
		/// <returns>一致する場合はtrue</returns>
		private static bool EqualsInFixedTime(string a, string b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			// Different lengths set bits in diff up front. The loop then ORs each character XOR
			// over the shorter length with no early exit; "ab" against "abc" gives 2^3 = 1, so
			// false.
			int diff = a.Length ^ b.Length;
			for (int i = 0; i < a.Length && i < b.Length; i++)
			{
				diff |= a[i] ^ b[i];
			}
			return diff == 0;
		}

		/// <summary>
		/// バイト配列からHex文字に変換する。
		/// </summary>
		/// <param name="bytes">変換元バイト配列</param>
		/// <returns>変換先Hex文字</returns>
		private static String BytesToHexString(byte[] bytes)
		{
			var sb = new StringBuilder();
			// Two uppercase hex digits per byte, so {0x0A, 0xFF} becomes "0AFF".
			for(int loop = 0 ; loop < bytes.Length ; loop++)
				sb.Append(bytes[loop].ToString("X2"));
        
			return sb.ToString();
		}

		/// <summary>
		/// Hex文字からバイト配列に変換する。
		/// </summary>
		/// <param name="byteString">変換元Hex文字</param>
		/// <returns>変換先バイト配列</returns>
		private static byte[] HexStringToBytes(String byteString)
		{
			int len = byteString.Length;
			if (0 != len % 2)
			{
				// Odd-length input is left-padded with '0', so "abc" becomes "0abc" and decodes to
				// {0x0A, 0xBC}.
				byteString = "0" + byteString;
				len++;
			}
			var bytes = new System.Collections.Generic.List<byte>();

			for (int i = 0; i < len-1; i += 2)
			{
				string strByte = byteString.Substring(i, 2);
				if (Regex.IsMatch(strByte, "^[0-9a-fA-F]{2}$"))
				{
					bytes.Add(Convert.ToByte(strByte, 16));
				}
				else
				{
					// A pair that is not hex adds a zero byte instead of failing, so "zz" gives
					// {0x00}.
					bytes.Add(0);
				}
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// MERCHANT_DATA項目にセット対象MERCHANT_DATAハッシュから、MERCHANT_DATA項目にセットする
		/// <para>署名とMERCHANT_DATAハッシュから固定名で設定する</para>
		/// </summary>
		/// <param name="mdTable">MERCHANT_DATA項目にセットするMERCHANT_DATAハッシュ</param>
		/// <returns>Base64エンコードされた文字列</returns>
		public static string CreateMerchantData(Hashtable mdTable)
		{
			StringBuilder mdString = new StringBuilder();
			string delimiter = "";
			// Hashtable enumeration order is not defined, so pair order can vary. Entries whose
			// key or value Util.IsNull rejects are left out.
			foreach(string key in mdTable.Keys)
			{
				mdString.Append(delimiter);
				string value = (string)mdTable[key];
				if(!Util.IsNull(key) && !Util.IsNull(value))
				{
					mdString.Append(HttpUtility.UrlEncode(key))
							.Append(MD_PAIR_SEPARATOR)
							.Append(HttpUtility.UrlEncode(value));
					delimiter = MD_SEPARATOR;
				}
			}

			// MERCHANT_DATAの値こちらが期待したものかチェックする為の署名を実施する。
			string mdOriginalStr = mdString.ToString();
			// The signature covers the URL-encoded pair string exactly as it is embedded.
			// AnalyzeMerchantData re-signs that same text to compare.
			string signString = Sign(mdOriginalStr, MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY));

			if(Util.IsNull(mdOriginalStr)) 
			{
				mdOriginalStr = signString;
			}
			else
			{
				// Before Base64 the layout is "<signature>&<pairs>", so {"a":"1"} gives "<40
				// hex>&a=1". With no pairs only the signature is encoded.
				mdOriginalStr = new StringBuilder(signString).Append(MD_SEPARATOR).Append(mdOriginalStr).ToString();
			}
			return Convert.ToBase64String(Encoding.GetEncoding(MD_ENCODE_CHARSET).GetBytes(mdOriginalStr));
		}

		/// <summary>
		/// MERCHANT_DATA項目からハッシュを返却する
		/// </summary>
		/// <param name="md">MERCHANT_DATA項目</param>
		/// <returns>MERCHANT_DATAハッシュ</returns>
		public static Hashtable AnalyzeMerchantData(string md)
		{
			try
			{
				string mdDecoded = Encoding.GetEncoding(MD_ENCODE_CHARSET).GetString(Convert.FromBase64String(md));
				// The first '&' separates signature from payload. With no '&', or '&' at position
				// 0, the whole text is taken as the signature and the payload is empty.
				int splitPos = mdDecoded.IndexOf(MD_SEPARATOR);
				string mdDigest = null;
				if(0 < splitPos)
				{
					mdDigest = mdDecoded.Substring(0, splitPos);
				}
				else
				{
					mdDigest = mdDecoded;
				}

				string mdStr;
				if(0 < splitPos && splitPos + 1 < mdDecoded.Length)
				{
					mdStr = mdDecoded.Substring(splitPos + 1);
				}
				else
				{
					mdStr = "";
				}

				// MERCHANT_DATAの検証を行います。検証に失敗した場合はnull（処理続行して受電結果でエラー到達する）
				if(!VerifySign(mdStr, MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY), mdDigest))
				{
					// A signature mismatch is logged and returns null instead of a table.
					logger.Error("!!!!!!!!!! MerchantData is falsified.");
					return null;
				}

				Hashtable mdTable = new Hashtable();
				// Pieces are split on '&', empty ones skipped, and each piece split at its first
				// '=', with key and value URL-decoded. A piece without '=' or with an empty key is
				// dropped, and "k=" gives value "".
				string[] pairs = mdStr.Split('&');
				foreach(string pairStr in pairs)
				{
					if(!Util.IsNull(pairStr))
					{
						int delimiterPos = pairStr.IndexOf(MD_PAIR_SEPARATOR);
						int pairEnd = pairStr.Length;
						if(0 <= delimiterPos)
						{
							string key = pairStr.Substring(0, delimiterPos);
							key = HttpUtility.UrlDecode(key);
							if(!Util.IsNull(key))
							{
								string value;
								if(delimiterPos + 1 < pairEnd)
								{
									value = pairStr.Substring(delimiterPos + 1);
									value = HttpUtility.UrlDecode(value);
								}
								else
								{
									value = "";
								}
								// A duplicate key makes Hashtable.Add throw, and the catch below
								// then returns null, as it does for invalid Base64.
								mdTable.Add(key, value);
							}
						}
					}
				}
				return mdTable;
			}
			catch(Exception ex)
			{
				logger.Error("!!!!!!!!!! Error has occurred in AnalyzeMerchantData() Can not analyze MerchantData.", ex);
				return null;
			}
		}
	}
}
