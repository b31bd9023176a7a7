using System.IO;

namespace jp.norvazo.tercerog.mdk
{
    /// <summary>
    /// MDKの接続環境を取得する
    /// </summary>
    public sealed class MdkContext
    {
		/// <summary>
		/// ファイルクラス
		/// </summary>
		private static FileInfo mdkIniFileInfo;

        /// <summary>
        /// ファイル情報を設定する
        /// </summary>
        /// <param name="info">ファイル情報</param>
        public static void Configure(FileInfo info)
        {
            mdkIniFileInfo = info;
        }

		/// <summary>
		/// MDK.iniファイルのパスを取得する
		/// </summary>
		/// <returns>MDK.iniファイルのパス</returns>
		public static string GetMdkIniPath()
        {
            // Configure must be called first; otherwise mdkIniFileInfo is null and this throws.
            return mdkIniFileInfo.FullName;
        }
    }
}
