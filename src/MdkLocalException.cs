using log4net;
using System;
using System.Reflection;
namespace jp.norvazo.tercerog.mdk
{
    /// <summary>
    /// MDKで発生した不明エラーメッセージの格納クラス
    /// </summary>
    public class MdkLocalException : Exception
    {
        /// <summary>
        /// コンフィグファイル.iniのパラメータ未設定エラー
        /// </summary>
        public const string CONFIG_MISSING = "MA01";

        /// <summary>
        /// パラメータ設定値エラー
        /// </summary>
        public const string CONFIG_VALUE_INVALID = "MA02";

        /// <summary>
        /// ファイル存在確認エラー
        /// </summary>
        public const string FILE_NO_EXIST = "MA03";

        /// <summary>
        /// 暗号エラー
        /// </summary>
        public const string ENCRYPTION_ERROR = "MA04";

        /// <summary>
        /// 可変長内部エラー
        /// </summary>
        public const string TYPEA_INTERNAL_ERROR = "MA99";

        //```````````````````````````````````````````⇊長さ固定電文処理````````````````````````````````````````````````````````````````````````````

        /// <summary>
        /// コンフィグファイル.iniのHost未設定エラー
        /// </summary>
        public const string NO_CONFIG_FILE = "MB01";

        /// <summary>
        /// コンフィグファイル読込エラー
        /// </summary>
        public const string CONFIG_READ_ERROR = "MB02";

        /// <summary>
        /// ソケットファクトリ生成エラー
        /// </summary>
        public const string SOCKET_FACTORY_CREATION_ERROR = "MB03";

        /// <summary>
        /// 固定長内部エラー
        /// </summary>
        public const string TYPEB_INTERNAL_ERROR = "MB99";

        //```````````````````````````````````````````⇊HTTP接続関連エラー処理````````````````````````````````````````````````````````````````````

        /// <summary>
        /// HTTP PROXY接続エラー
        /// </summary>
        public const string PROXY_CONNECT_ERROR = "MF01";

        /// <summary>
        /// HTTP接続先指定エラー
        /// </summary>
        public const string GW_CONNECT_ERROR = "MF02";

        /// <summary>
        /// HTTPリクエスト応答なしエラー
        /// </summary>
        public const string SERVER_TIME_OUT = "MF03";

        /// <summary>
        /// HTTPリクエスト応答アクセス失敗エラー
        /// </summary>
        public const string SOCKET_IO_ERROR = "MF04";

        /// <summary>
        /// HTTPレスポンスコード　・500 Internal Server Error
        /// </summary>
        public const string INTERNAL_SERVER_ERROR = "MF05";

        /// <summary>
        /// HTTPレスポンスコード　・502 Bad Gateway
        /// </summary>
        public const string BAD_GW = "MF06";

        /// <summary>
        /// HTTPレスポンスコード　・503 service Unavailable
        /// </summary>
        public const string SERVICE_UNAVAILABLE = "MF07";

        /// <summary>
        /// HTTPリクエスト内部エラー
        /// </summary>
        public const string TYPEF_INTERNAL_ERROR = "MF99";

        /// <summary>
        /// 復号エラー
        /// </summary>
        public const string DECRYPTION_ERROR = "MA06";

        //```````````````````````````````````````````⇈HTTP接続関連エラー処理````````````````````````````````````````````````````````````````````

        /// <summary>
        /// エラーコード
        /// </summary>
        private string errCode;

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        private string errMsg;

        /// <summary>
        /// 例外クラス
        /// </summary>
        private Exception e;


        /// <summary>
        /// コンストラクタ　例外発生あり
        /// </summary>
        /// <param name="e">元になる例外クラス</param>
        /// <param name="errCode">エラーコード</param>
        /// <param name="replceStr">メッセージ表示に必要な置換文字定義</param>
        public MdkLocalException(Exception e, String errCode, String[] replceStr)
            : base(null, e)
        {
            // e is assigned before SetErrMsg so that the inner exception is logged together with
            // the message.
            this.e = e;
            SetErrMsg(errCode, replceStr);
        }

        /// <summary>
        /// コンストラクタ　例外発生なし
        /// </summary>
        /// <param name="errCode">エラーコード</param>
        /// <param name="replceStr">メッセージ表示に必要な置換文字定義</param>
        public MdkLocalException(String errCode, String[] replceStr)
        {
            SetErrMsg(errCode, replceStr);
        }

        /// <summary>
        /// エラーメッセージの設定
        /// </summary>
        /// <param name="errCode">エラーコード</param>
        /// <param name="replceStr">メッセージ表示に必要な置換文字定義</param>
        private void SetErrMsg(String errCode, String[] replceStr)
        {
            var logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            this.errCode = errCode;
            // The message is looked up when the exception is created, so error-message loading
            // runs (and can fail) inside this constructor.
            errMsg = MdkErrorMessages.GetValue(errCode, replceStr);
            if (Util.IsNull(errMsg))
            {
                // Fallback when the code has no entry in errormessage.ini.
                errMsg = "想定外のエラーが発生しました。";
            }
            // Every MdkLocalException is logged when it is constructed, so wrapping or rethrowing
            // with new instances logs the same failure again.
            if (e == null)
            {
                logger.Error(errMsg);
            }
            else
            {
                logger.Error(errMsg, e);
            }
        }

        /// <summary>
        /// エラーコード取得
        /// </summary>
        /// <returns>エラーコード</returns>
        public String GetErrCode()
        {
            return errCode;
        }

        /// <summary>
        /// エラーコードとメッセージの取得
        /// </summary>
        /// <param name="errCode">エラーコード</param>
        /// <returns>エラーコードメッセージ</returns>
        public bool Equals(String errCode)
        {
            // Two null codes are equal; otherwise the comparison is ordinal and case-sensitive.
            // This overloads Equals(string) and does not override object.Equals.
            if (Util.IsNull(this.errCode))
            {
                if (Util.IsNull(errCode))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return this.errCode.Equals(errCode);
            }
        }

        /// <summary>
        /// 例外のメッセージ（エラーメッセージ）
        /// </summary>
        public override string Message
        {
            get { return errMsg; }
        }

        /// <summary>
        /// エラーメッセージ取得
        /// </summary>
        /// <returns>エラーメッセージ</returns>
        public String GetErrMsg()
        {
            return errMsg;
        }
    }
}
