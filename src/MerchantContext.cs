/*
 * Holds per-thread merchant state; [ThreadStatic] gives each thread its own copy of every field,
 * all starting null. Config lazily builds one MerchantConfig per thread, so a new thread reads the
 * ini sources again on first access. The string properties are overrides that CheckMerchantConfig
 * copies into that thread's configuration, so they must be set before that call.
 */
using System;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// マーチャント情報を保持するクラス
	/// </summary>
	public static class MerchantContext
	{
        /// <summary>
        /// A ThreadStatic field takes no initialiser per thread, so the null check in Config
        /// creates the instance for each thread.
        /// </summary>
        [ThreadStatic]
        private static MerchantConfig config;
        [ThreadStatic]
        private static Type requestDtoType;
        [ThreadStatic]
        private static string merchantCCID;
        [ThreadStatic]
        private static string merchantSecretKey;
        [ThreadStatic]
        private static string dummyRequset;
        [ThreadStatic]
        private static string connectionTimeout;
        [ThreadStatic]
        private static string readTimeout;

        public static MerchantConfig Config
		{
			get
			{
				// Construction throws MdkLocalException when the settings file or HOST_URL is
				// missing. The field then stays null and the next access tries again.
				if(Util.IsNull(config))
					config = new MerchantConfig();

				return config;
			}
		}

		/// <summary>
		/// 加盟店ID
		/// </summary>
		public static String MerchantCCID
		{
			set
			{
				merchantCCID = value;
			}
			get
			{
				return merchantCCID;
			}
		}

		/// <summary>
		/// 秘密鍵
		/// </summary>
		public static String MerchantSecretKey
		{
			set
			{
				merchantSecretKey = value;
			}
			get
			{
				return merchantSecretKey;
			}
		}

		/// <summary>
		/// ダミーリクエスト
		/// </summary>
		public static String DummyRequset
		{
			set
			{
				dummyRequset = value;
			}
			get
			{
				return dummyRequset;
			}
		}

		/// <summary>
		/// 通信接続タイムアウト(非推奨)
		/// </summary>
		public static String Timeout
		{
			// Writes the same field as ConnectionTimeout, so whichever setter runs last wins.
			set
			{
				connectionTimeout = value;
			}
			get
			{
				return connectionTimeout;
			}
		}

		/// <summary>
		/// 通信接続タイムアウト
		/// </summary>
		public static String ConnectionTimeout
		{
			set
			{
				connectionTimeout = value;
			}
			get
			{
				return connectionTimeout;
			}
		}

		/// <summary>
		/// 通信読込タイムアウト
		/// </summary>
		public static String ReadTimeout
		{
			set
			{
				readTimeout = value;
			}
			get
			{
				return readTimeout;
			}
		}

		/// <summary>
		///リクエストDtoタイプ
		/// </summary>
		public static Type RequestDtoType
		{
			set
			{
				requestDtoType = value;
			}
			get
			{
				return requestDtoType;
			}
		}
	}
}
