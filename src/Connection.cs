using System;
using System.Globalization;
using System.Text;
namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// URL Connection種別管理クラス
	/// </summary>
	class Connection
	{

		/// <summary>
		/// URL Connection実行
		/// </summary>
		/// <param name="send">接続クライアント種別</param>
		/// <param name="url">URL</param>
		/// <param name="requestBody">リクエスト</param>
		/// <returns>接続クライアント実行結果</returns>
        public string Execute(int send, string url, string requestBody)
        {
            try
            {
                // SEND_GET sends the Base64 body in the 3gpsBody query parameter and also passes the
                // raw body; SEND_POST sends the body unchanged. Any other value is treated as a
                // configuration error.
                if (send == SettlementDemandServlet.SEND_GET) //Base64化したbodyをパラメータで送信
                {
                    //特殊記号でエラーとなる為、bodyを引数に渡I/Fではなく、Base64化したbodyをつめて送る。
                    SettlementDemandServlet paramServlet = new SettlementDemandServlet();
                    StringBuilder httpRequestBody = new StringBuilder(url);
                    httpRequestBody.Append("?");
                    httpRequestBody.Append(Constants.REQUEST_BODY_ELEMENT_NAME);
                    httpRequestBody.Append(Constants.NV_UNITE_CHAR);
                    // Util.ToBase64 writes the URL-safe form ('-', '_' and '*' for '/', '+' and '='),
                    // which is appended to the URL without escaping.
                    httpRequestBody.Append(Util.ToBase64(requestBody));
                    paramServlet.Execute(SettlementDemandServlet.SEND_GET, new Uri(httpRequestBody.ToString()), requestBody);
                    String paramResultCode = paramServlet.GetResultCode();
                    CheckHttpResult(paramResultCode);
                    return paramServlet.GetResultBody();
                }
                else if (send == SettlementDemandServlet.SEND_POST) //bodyをそのまま送信
                {
                    SettlementDemandServlet bodyServlet = new SettlementDemandServlet();
                    bodyServlet.Execute(SettlementDemandServlet.SEND_POST, new Uri(url), requestBody);
                    String bodyResultCode = bodyServlet.GetResultCode();
                    CheckHttpResult(bodyResultCode);
                    return bodyServlet.GetResultBody();
                }
                else
                {
                    // MA02 gets the bad value and the ini file name as message replacements.
                    throw new MdkLocalException("MA02", new string[] { send.ToString(CultureInfo.InvariantCulture), MerchantConfig.ini_3GPSMDK });
                }
            }
            catch (MdkLocalException)
            {
                // MdkLocalException is rethrown as is, so the specific codes from
                // CheckHttpResult are not turned into MF02.
                throw;
            }
            catch (Exception e)
            {
                throw new MdkLocalException(e, "MF02", null);
            }
        }

		/// <summary>
		/// HTTP結果のチェック
		/// </summary>
		/// <param name="resultCode">HTTP response</param>
		private void CheckHttpResult(String resultCode)
		{
			if (Util.IsNull(resultCode))
			{
				throw new MdkLocalException("MF02", null);
			}
			// Only "200" returns normally; 500, 502 and 503 map to MF05 to MF07, and any other
			// code maps to MF02.
			switch (resultCode)
			{
				case "500":
					throw new MdkLocalException("MF05", null);
				case "502":
					throw new MdkLocalException("MF06", null);
				case "503":
					throw new MdkLocalException("MF07", null);
				default:
					throw new MdkLocalException("MF02", null);
				case "200":
					return;
			}
		}
	}
}
