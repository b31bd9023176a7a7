/*
 * Checks a request's authentication hash. The Base64 value of authParams lists which request
 * parameters go into the hash. The merchant company ID, those parameter values in the listed order
 * and the password are joined and hashed with SHA-256. The lowercase hex result must equal the
 * vAuthInfo parameter exactly.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Specialized;

namespace jp.norvazo.tercerog.mdk
{
    /// <summary>
    /// 認証ハッシュユーティリティクラス
    /// </summary>
    public class AuthHashUtil
    {
        /// <summary>
        /// 認証ハッシュチェック
        /// </summary>
        /// <param name="requestParams">リクエストパラメータ</param>
        /// <param name="merchantCcId">加盟店会社ID</param>
        /// <param name="merchantPw">加盟店パスワード</param>
        /// <returns>認証ハッシュチェック結果</returns>
        public static bool CheckAuthHash(NameValueCollection requestParams, string merchantCcId, string merchantPw)
        {
            // Without authParams there is no list of fields to hash, so the check fails at once
            // instead of hashing only the ID and password.
            if (string.IsNullOrEmpty(requestParams["authParams"]))
            {
                return false;
            }
            string logic = CreateAuthHashInfo(requestParams, requestParams["authParams"], merchantCcId, merchantPw);
            string gway = requestParams["vAuthInfo"];
            // string.Equals is ordinal and case-sensitive, so an uppercase vAuthInfo fails against
            // the lowercase hex, and a missing vAuthInfo (null) gives false.
            return logic.Equals(gway);
        }
            /// <summary>
            /// HASH文字列作成
            /// </summary>
            /// <param name="requestParams">
            /// リクエストパラメータ
            /// </param>
            /// <param name="authParams">ハッシュパラメータ</param>
            /// <param name="merchantCcId">加盟店会社ID</param>
            /// <param name="merchantPw">加盟店パスワード</param>
            /// <returns>HASH文字列</returns>
        private static string CreateAuthHashInfo(NameValueCollection requestParams, string authParams, string merchantCcId, string merchantPw)
        {
            byte[] fromBase64 = Util.FromBase64(authParams);
            // For example, a decoded list "a,b" appends the value of a, then b; a name listed
            // twice is appended twice, and a name absent from the request adds nothing.
            string[] paramNames = Encoding.Default.GetString(fromBase64).Split(',');
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(merchantCcId);
            for (var index = 0; index < paramNames.Length; index++)
            {
                stringBuilder.Append(requestParams[paramNames[index]]);
            }
            stringBuilder.Append(merchantPw);
            SHA256Managed crypt = new SHA256Managed();
            byte[] hash = crypt.ComputeHash(Encoding.UTF8.GetBytes(stringBuilder.ToString()));
            StringBuilder str = new StringBuilder();
            foreach (byte bt in hash)
            {
                // "x2" writes two lowercase hex digits per byte, so the 32-byte SHA-256 becomes 64
                // characters.
                string hex = string.Format("{0:x2}", bt);
                str.Append(hex);
            }
            return str.ToString();
        }
    }
}
