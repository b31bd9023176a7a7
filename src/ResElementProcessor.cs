/*
 * Wraps a JSON response string and extracts values from it. The constructor rejects a null or
 * empty string, and GetTradUrl searches the optionResults array for the redirect URL.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// レスポンス要素読込みクラス
/// レスポンス文字列に予期せぬ文字が混入している場合があることから、ペイロード文字列を抽出するクラス
/// </summary>
namespace jp.norvazo.tercerog.mdk
{
    public class ResElementProcessor
    {
        /// <summary>
        /// JSON文字列フィールド
        /// </summary>
        private readonly string _json;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="json">JSON</param>
        public ResElementProcessor(string json)
        {
            // Null or empty input is logged at debug level and rejected with MA99 before any
            // parsing.
            if (string.IsNullOrEmpty(json))
            {
				logger.Debug("エラー：無効なJSONです");
                throw new MdkLocalException("MA99", new string[] { "Invalid JSON String!" });
            }

            _json = json;
        }
        /// <summary>
        /// Redirect用URLを返却する
        /// </summary>
        /// <returns></returns>
        public string GetTradUrl()
        {
            try {
            // JSON that is not an object makes the as-cast yield null. The indexer then throws,
            // and the catch returns null.
            JObject target = JsonConvert.DeserializeObject(_json) as JObject;
            JArray results = target["optionResults"] as JArray;
            // Returns the url of the first entry whose optionName is exactly "trad". A missing
            // property or a non-object entry ends in the catch, and finding no match also yields
            // null.
            foreach (JObject result in results)
            {
                if (result["optionName"].ToString() == "trad")
                {
                    return result["url"].ToString();
                }
            }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(ResElementProcessor));
    }
}
