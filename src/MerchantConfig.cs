/*
 * Loads merchant settings into one key/value table, validates them and answers queries over it.
 * The settings come from the ini file at MdkContext.GetMdkIniPath() and from an ini resource
 * embedded in the assembly. The constructor reads the file first and the resource second, and a
 * key already present is never overwritten, so file values take precedence over resource values.
 * It also derives SERVER_URL from HOST_URL and splits the COMMON_ITEM and MASK_ITEM lists.
 * CheckMerchantConfig is a separate call that checks required items and then applies per-thread
 * overrides from MerchantContext. The remaining members read the table through GetValue.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;
using System.Reflection;

namespace jp.norvazo.tercerog.mdk
{

	/// <summary>
	/// MDK設定ファイルハンドリング用クラス
	/// </summary>
	public class MerchantConfig
	{
		/*****************************************
		 * Merchant Development Kit 設定値定義
		 *****************************************/
		// MDK設定ファイル名
		public const string ini_3GPSMDK = "3GPSMDK.ini";
		// MDK社内統合共通設定ファイル名
		public const string ini_mdkinternal = "mdkinternal.ini";
		// 本番環境/テスト環境判定用URL
		private static Regex sslUrlRegex = new Regex("https://([\\w-]+)+[\\w-]+(/[\\w- ./?%&=]*)?");
		// 接続先URL文字列
		public const string SERVER_URL        = "SERVER_URL";				//業務秘匿

		/// <summary>
		/// HOST_URL is required: the constructor throws MA01 when it is missing and copies its
		/// value into SERVER_URL.
		/// </summary>
		public const string HOST_URL              = "HOST_URL";					//接続先ホスト名
		public const string ADD_URL_PAYMENT       = "ADD_URL_PAYMENT";			//Payment送信時追加パス
		public const string ADD_URL_VTID          = "ADD_URL_VTID";				//NorvaZoID取得時追加パス
		public const string PAYNOWID_SERVICE_TYPE = "PAYNOWID_SERVICE_TYPE";	//ID取得時ServiceType

		/// <summary>
		/// CheckServerUrl compares this setting with "True" ignoring case. Any other value, or
		/// none, keeps the https-only pattern.
		/// </summary>
		public const string ALLOW_HTTP							= "ALLOW_HTTP";						//HTTP接続許可
		private static Regex URL_PATTERN_SSL						= new Regex(@"^https://[^/:]+:\d{2,5}/*.*$");	// SSL URLパターン
		private static Regex URL_PATTERN_HTTP					= new Regex(@"^http[s]*://[^/:]+:\d{2,5}/*.*$");	// 指定URLパターン

		public const string ADD_URL_PAYMENT_VERSION     = "ADD_URL_PAYMENT_VERSION";		//3Gバージョン情報追加パス		//業務秘匿
		public const string ADD_URL_VTID_VERSION        = "ADD_URL_VTID_VERSION";			//NorvaZoIDバージョン情報追加パス	//業務秘匿

		// プロキシURL
		public const string PROXY_SERVER_URL = "PROXY_SERVER_URL";							//業務秘匿
		/// <summary>
		/// Unanchored, so IsMatch succeeds if any substring looks like an http or https URL.
		/// CheckMerchantConfig uses it for the proxy setting.
		/// </summary>
		private static Regex urlRegex = new Regex(@"http(s)?://([\w-]+)+[\w-]+(/[\w- ./?%&=]*)?");	// プロキシURLチェック

		// プロキシユーザ名
		public const string PROXY_USERNAME = "PROXY_USERNAME";							//業務秘匿
		// プロキシパスワード
		public const string PROXY_PASSWORD = "PROXY_PASSWORD";							//業務秘匿

		// 車載器向けクレジットカード決済加盟店ID
		public const string MERCHANT_CC_ID = "MERCHANT_CC_ID";							//業務秘匿

		// 秘密鍵
		public const string MERCHANT_SECRET_KEY = "MERCHANT_SECRET_KEY";					//業務秘匿

		// クライアント証明書
		public const string CLIENT_CERT_FILE     = "CLIENT_CERT_FILE";					// クライアント証明書ファイル		//業務秘匿
		public const string CLIENT_CERT_PASSWORD = "CLIENT_CERT_PASSWORD";					// クライアント証明書パスワード	//業務秘匿

		// HTTPSボディ暗号化
		public const string BODY_ENCRYPT_SVR_CERT_FILE   = "BODY_ENCRYPT_SVR_CERT_FILE";	//暗号化要求送信証明書ファイル	（サーバ証明書）	//業務秘匿
		public const string BODY_ENCRYPT_MDK_CERT_FILE   = "BODY_ENCRYPT_MDK_CERT_FILE";	//暗号化レスポンス証明書ファイル		//業務秘匿
		public const string BODY_ENCRYPT_MDK_CERT_PASSWORD = "BODY_ENCRYPT_MDK_CERT_PASSWORD";	//暗号化鍵ペアパスワード	//業務秘匿
		public const string BODY_ENCRYPT_MDK_ALIAS_NAME	 = "BODY_ENCRYPT_MDK_ALIAS_NAME";	//秘硬化レスポンス鍵ペアエイリアス名	//ダミー
		public const string BODY_ENCRYPT_SVR_ALIAS_NAME  = "BODY_ENCRYPT_SVR_ALIAS_NAME";	//暗号化要求送信鍵ペアエイリアス名	//ダミー


		// 通信接続タイムアウト(秒)
		public const string CONNECTION_TIMEOUT	= "CONNECTION_TIMEOUT";
		// 通信読込タイムアウト(秒)
		public const string READ_TIMEOUT		= "READ_TIMEOUT";

		// ダミリクエスト
		public const string DUMMY_REQUEST		= "DUMMY_REQUEST";
		public const string DUMMY_MODE          = "1";

		// MDK例外処理
		public const string MDK_ERROR_MODE   = "MDK_ERROR_MODE";
		/// <summary>
		/// The value of MDK_ERROR_MODE that IsMdkErrorReturn tests for. CheckMerchantConfig accepts
		/// only "0" or this value.
		/// </summary>
		public const string MDK_ERROR_RETURN = "1";

		// SOAP
		public const string SOAP               = "SOAP";

		// MDKバージョン
		public const string MDK_VERSION        = "MDK_VERSION";
		// ExParam対象項目
		public const string COMMON_ITEM        = "COMMON_ITEM";
		// ログ秘匿項目
		public const string MASK_ITEM          = "MASK_ITEM";
		// MDK通信DTOバージョン
		public const string MDK_DTO_VERSION    = "MDK_DTO_VERSION";

        /************************
         * 内部変数
         ************************/
        // 保管領域
        private Hashtable datas = new Hashtable();
		// ExParam項目
		private string[] commonItems = new string[0];

		/// <summary>
		/// Names from MASK_ITEM, matched case-insensitively by IsNeedMask. Like commonItems, it
		/// stays an empty array when the key is unset.
		/// </summary>
		private string[] maskedItems = new string[0];

        /// <summary>
        /// MerchantConfigクラス
        /// コンストラクタ。
        /// 起動時にMDK初期設定情報を取得する。
        /// </summary>
        public MerchantConfig()
		{
			// MDK設定ファイル存在チェック
			if(!File.Exists(MdkContext.GetMdkIniPath()))
			{
				// The settings file is mandatory, and its absence stops construction before
				// anything is read.
				throw new MdkLocalException("MB01", new string[] {ini_3GPSMDK});
			}
			else
			{
				// MDK設定情報取得
				ReadMdkIni();
				// Must run after ReadMdkIni. SetMerchantConfig skips keys already present, so a
				// key defined in both sources keeps the file's value.
				MdkInternalIni();

				string host = GetValue(HOST_URL);
				if(Util.IsNull(host))
				{
					throw new MdkLocalException("MA01", new string[] {HOST_URL});
				}
				// SERVER_URL mirrors HOST_URL. Hashtable.Add throws ArgumentException if a
				// SERVER_URL key was already loaded from either source.
				datas.Add(SERVER_URL, host); 

				// common項目対象項目ハッシュ設定
				string common = this.GetValue(COMMON_ITEM);
				if(!Util.IsNull(common))
				{
					// Split on commas without trimming, so "a,b" gives {"a","b"} while "a, b"
					// gives {"a"," b"}.
					commonItems = common.Split(',');
				}

				// 秘匿項目ハッシュ設定
				string mask = this.GetValue(MASK_ITEM);
				if(!Util.IsNull(mask))
				{
					// Same comma split for MASK_ITEM, read later by IsNeedMask.
					maskedItems = mask.Split(',');
				}
			}
		}

		/// <summary>
		/// MDK設定情報チェックメソッド
		/// 必須項目の存在、入力チェックを（存在チェック、整合性チェック）行う。
		/// </summary>
		public void CheckMerchantConfig()
		{
			//プロキシアクセス設定
			//プロキシURL
			string proxyUrl = GetValue(PROXY_SERVER_URL);
			// An unset proxy passes IsUrl. A set proxy must contain a URL-shaped substring,
			// otherwise MA02 reports the key and the rejected value.
			if(!IsUrl(proxyUrl, urlRegex))
			{
				throw new MdkLocalException("MA02", new string[] {PROXY_SERVER_URL, proxyUrl});
			}
			if(!Util.IsNull(proxyUrl))
			{
				if(!proxyUrl.EndsWith("/"))
				{
					datas.Remove(PROXY_SERVER_URL);
					datas.Add(PROXY_SERVER_URL, proxyUrl + "/");
				}
				// プロキシURLが指定された場合はどちらかが指定されていればよい。
				string proxyUserName = this.GetValue(PROXY_USERNAME);
				string proxyPassWord = this.GetValue(PROXY_PASSWORD);
				// A password without a user name is rejected. A user name alone, or neither, is
				// accepted.
				if(Util.IsNull(proxyUserName) && !Util.IsNull(proxyPassWord))
				{
					throw new MdkLocalException("MA01", new string[] {PROXY_USERNAME});
				}
			}

			//対向認証
			//車載器向加盟店ID
			if(Util.IsNull(this.GetValue(MERCHANT_CC_ID)))
				throw new MdkLocalException("MA01", new string[] {MERCHANT_CC_ID});

			//秘匿情報
			if(Util.IsNull(this.GetValue(MERCHANT_SECRET_KEY)))
				throw new MdkLocalException("MA01", new string[] {MERCHANT_SECRET_KEY});

			// クライアント証明書
			string sslFile = GetValue(CLIENT_CERT_FILE);
			// The client certificate is optional. Once CLIENT_CERT_FILE is set, the file must
			// exist (MA03) and a password must be given (MA01).
			if(!Util.IsNull(sslFile))
			{
				if(!File.Exists(sslFile))
					throw new MdkLocalException("MA03", new string[] {CLIENT_CERT_FILE});

				if(Util.IsNull(this.GetValue(CLIENT_CERT_PASSWORD)))
					throw new MdkLocalException("MA01", new string[] {CLIENT_CERT_PASSWORD});
			}

			// タイムアウト設定 
			string connectionTimeout = GetValue(CONNECTION_TIMEOUT);
			// Both timeouts must be present (MA01) and pass Util.IsNumeric (MA02).
			if(Util.IsNull(connectionTimeout))
				throw new MdkLocalException("MA01", new string[] {CONNECTION_TIMEOUT});
			if(!Util.IsNumeric(connectionTimeout))
				throw new MdkLocalException("MA02", new string[] {CONNECTION_TIMEOUT, connectionTimeout});

			// GetValue falls back to CONNECTION_TIMEOUT when READ_TIMEOUT is absent. An ini with
			// only CONNECTION_TIMEOUT=30 therefore passes this check with readTimeout "30".
			string readTimeout = GetValue(READ_TIMEOUT);
			if(Util.IsNull(readTimeout))
				throw new MdkLocalException("MA01", new string[] {READ_TIMEOUT});
			if(!Util.IsNumeric(readTimeout))
				throw new MdkLocalException("MA02", new string[] {READ_TIMEOUT, readTimeout});

			// ダミーリクエスト設定
			string dummyMode = GetValue(DUMMY_REQUEST);
			if(Util.IsNull(dummyMode))
				throw new MdkLocalException("MA01", new string[] {DUMMY_REQUEST});
			// Only the exact strings "0" and "1" are accepted. Values are already trimmed by
			// SetMerchantConfig, but "01" is still rejected.
			if(!"0".Equals(dummyMode) && !"1".Equals(dummyMode))
				throw new MdkLocalException("MA02", new string[] {DUMMY_REQUEST, dummyMode});

			// MDK設定エラー時戻り値設定 
			string returnType = GetValue(MDK_ERROR_MODE);
			if(Util.IsNull(returnType))
				throw new MdkLocalException("MA01", new string[] {MDK_ERROR_MODE});
			// Same two-value rule; "1" makes IsMdkErrorReturn true.
			if(!"0".Equals(returnType) && !"1".Equals(returnType))
				throw new MdkLocalException("MA02", new string[] {MDK_ERROR_MODE, returnType});

			// MDK設定情報のオーバーライド
			if(!Util.IsNull(MerchantContext.MerchantCCID))
			{
				// Overrides run only after every check above has passed. They take values from
				// MerchantContext's per-thread fields, and each one that Util.IsNull does not
				// reject replaces the table value through SetValue.
				this.SetValue(MERCHANT_CC_ID, MerchantContext.MerchantCCID);
			}
			if(!Util.IsNull(MerchantContext.MerchantSecretKey))
			{
				this.SetValue(MERCHANT_SECRET_KEY, MerchantContext.MerchantSecretKey);
			}
			if(!Util.IsNull(MerchantContext.DummyRequset))
			{
				this.SetValue(DUMMY_REQUEST, MerchantContext.DummyRequset);
			}
			if(!Util.IsNull(MerchantContext.ConnectionTimeout))
			{
				// MerchantContext.Timeout and ConnectionTimeout share one field, so either setter
				// reaches this override.
				this.SetValue(CONNECTION_TIMEOUT, MerchantContext.ConnectionTimeout);
			}
			if(!Util.IsNull(MerchantContext.ReadTimeout))
			{
				this.SetValue(READ_TIMEOUT, MerchantContext.ReadTimeout);
			}
		}

		/// <summary>
		/// 指定URLの形式チェックを行うメソッド
		/// </summary>
		/// <param name="url">チェック対象urlパス</param>
		internal void CheckServerUrl(string url)
		{
			// Chooses the pattern: https-only by default, or http and https when ALLOW_HTTP is
			// "true" in any casing.
			Regex regex = URL_PATTERN_SSL;
			if("True".Equals(GetValue(ALLOW_HTTP), StringComparison.OrdinalIgnoreCase))
			{
				regex = URL_PATTERN_HTTP;
			}
		
			if(!Util.checkHostFormat(url, regex))
			{
				// The error always names HOST_URL together with the url that was passed in.
				throw new MdkLocalException("MA02", new string[] {HOST_URL, url});
			}
		}

		/// <summary>
		/// URL形式チェックメソッド
		/// </summary>
		/// <param name="url">URL文字列</param>
		/// <returns>true:URL形式正常または未設定</returns>
		private bool IsUrl(string url, Regex regex)
		{

			// Empty means not configured, which counts as valid.
			if(Util.IsNull(url))
			{
				//MDK設定ファイルにURL設定されていない場合、チェック不要。
				return true;
			}

			return regex.IsMatch(url);
		}

		/// <summary>
		/// ハッシュから設定情報を取得する。
		/// </summary>
		/// <param name="key">設定情報のキー</param>
		/// <returns>ハッシュから</returns>
		public string GetValue(string key)
		{
			// readTimeoutの場合には、コネクションタイムアウトの値を参照
			if( 0==string.Compare( key, READ_TIMEOUT ) && ! datas.ContainsKey( READ_TIMEOUT ))
				return (string)datas[CONNECTION_TIMEOUT];

			// Apart from the READ_TIMEOUT fallback, the Hashtable indexer gives null for an
			// unknown key rather than throwing.
			return (string)datas[key];
		}

		/// <summary>
		/// ハッシュから設定情報を取得する。
		/// </summary>
		/// <param name="key">設定情報のキー</param>
		/// <returns>ハッシュから</returns>
		public int GetIntValue(string key)
		{
			// Reads the table directly, without GetValue's READ_TIMEOUT fallback. int.Parse throws
			// ArgumentNullException for a missing key and FormatException for a value such as
			// "1.5".
			return int.Parse((string)datas[key]);
		}

		/// <summary>
		/// ハッシュから設定情報項目を更新する。
		/// </summary>
		/// <param name="key">ハッシュから設定情報のキー</param>
		/// <param name="value">ハッシュから値</param>
		public void SetValue(string key, String value)
		{
			// Remove followed by Add acts as an upsert. Removing an absent key does nothing, so
			// Add never meets a duplicate.
			datas.Remove(key);
			datas.Add(key, value);
		}

		/// <summary>
		/// 任意の共通項目かどうか
		/// </summary>
		/// <returns></returns>
		public bool IsExparam(string fieldName)
		{
			// False for an empty name or an empty COMMON_ITEM list. Otherwise true exactly when
			// the name is absent from the list, compared case-sensitively: with {"a","b"}, "c"
			// gives true and "a" gives false.
			if(Util.IsNull(fieldName) || commonItems.Length == 0)
			{
				return false;
			}
			//配列にない項目(任意の共通項目でない項目)
			return Array.IndexOf(commonItems, fieldName) == -1;
		}

		/// <summary>
		/// 秘匿項目かどうか
		/// </summary>
		/// <returns></returns>
		public bool IsNeedMask(string fieldName)
		{
			if(Util.IsNull(fieldName) || maskedItems.Length == 0)
			{
				return false;
			}
			//配列にあるかを判定
			foreach(string itemName in maskedItems)
			{
				// Case-insensitive comparison, so "CardNumber" matches a configured "cardnumber".
				if(itemName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// プロキシ使用かどうか
		/// </summary>
		/// <returns>プロキシ使用時true</returns>
		public bool ThroughProxy()
		{
			// True once PROXY_SERVER_URL holds a value. After CheckMerchantConfig, that value ends
			// with '/'.
			return !Util.IsNull(GetValue(PROXY_SERVER_URL));
		}

		/// <summary>
		/// 3GMDKエラー発生時の処理の方式が【MDKエラー戻り値】かどうか
		/// </summary>
		/// <returns>【MDKエラー戻り値】の場合はtrue</returns>
		public bool IsMdkErrorReturn()
		{
			// Compares with "1", so a missing MDK_ERROR_MODE gives false.
			return MerchantConfig.MDK_ERROR_RETURN.Equals(GetValue(MerchantConfig.MDK_ERROR_MODE));
		}


		/// <summary>
		/// Client certificate use is signalled by CLIENT_CERT_FILE being set. In that case
		/// CheckMerchantConfig requires that the file exists and that a password is given.
		/// </summary>
		public bool IsClientSSL()
		{
			return !Util.IsNull(GetValue(MerchantConfig.CLIENT_CERT_FILE));
		}


		/// <summary>
		/// MDKバージョンと使用しているフレームワークのバージョンでユーザエージェントを設定する。
		/// </summary>
		/// <returns></returns>
		public string GetUserAgent()
		{
			string version= GetValue(MerchantConfig.MDK_VERSION);
			string dtoVersion = GetValue(MerchantConfig.MDK_DTO_VERSION);
			string frwVersion = Assembly.GetExecutingAssembly().ImageRuntimeVersion;
			// Produces "NorvaZo 4GMDK/<MDK_VERSION>/<MDK_DTO_VERSION> (DotNet <runtime
			// version>;)". A missing key concatenates as an empty string.
			return "NorvaZo 4GMDK/" + version + "/" + dtoVersion + " (DotNet "+ frwVersion + ";)";
		}

		/// <summary>
		/// MDK設定情報を取得する。
		/// </summary>
		private void ReadMdkIni()
		{
			// Reads from the same path whose existence the constructor checked.
			using(StreamReader fileReader = new StreamReader(MdkContext.GetMdkIniPath()))
			{
				if(Util.IsNull(fileReader))
				{
					throw new MdkLocalException("MB02", new string[] {ini_3GPSMDK});
				}
				try
				{
					// Any exception while parsing is swallowed, keeping the lines already read.
					SetMerchantConfig(fileReader);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// MDK社内統合共通設定情報を取得する。
		/// </summary>
		private void MdkInternalIni()
		{
			Assembly            a    = Assembly.GetExecutingAssembly();
			// The resource name is the namespace plus the file name, i.e.
			// "jp.norvazo.tercerog.mdk.mdkinternal.ini".
			StringBuilder       buff = new StringBuilder(typeof(MerchantConfig).Namespace).Append(".").Append(ini_mdkinternal);
			using(Stream        s    = a.GetManifestResourceStream(buff.ToString()))
			{
				if(Util.IsNull(s))
				{
					// A missing embedded resource is reported with MB01, the same code used for a
					// missing settings file.
					throw new MdkLocalException("MB01", new string[] {ini_mdkinternal});
				}
				using(StreamReader fileReader = new StreamReader(s))
				{
					try
					{
						SetMerchantConfig(fileReader);
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// MDK設定情報ハッシュ情報を設定する。
		/// </summary>
		/// <param name="resourceReader"></param>
		private void SetMerchantConfig(StreamReader resourceReader)
		{
			String buff;
			// Each line is trimmed, and lines starting with ';', '#' or '[' are skipped along with
			// blank lines. Sections are not tracked, so keys from every section share one table.
			while((buff = resourceReader.ReadLine()) != null)
			{
				buff = buff.Trim();
				if(buff.StartsWith(";") || buff.StartsWith("[") || buff.StartsWith("#") || buff.Length < 1)
				{
					continue;
				}
				else
				{
					// Splits at the first '=' only, so "KEY = a=b" gives key "KEY" and value
					// "a=b". A line with no '=' yields one part and is ignored.
					string[] keyValue = buff.Split(new char[] {'='}, 2);
					// The first definition wins: a repeated key, within one source or across both,
					// is not overwritten.
					if(keyValue.Length == 2 && !datas.ContainsKey(keyValue[0].Trim()))
					{
						datas.Add(keyValue[0].Trim() , keyValue[1].Trim());
					}
				}
			}
		}
    }
}
