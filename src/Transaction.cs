/*
 * Runs one payment request, turning a request DTO into a filled response DTO. Execute derives the
 * response type from the request type's name, builds and checks the target URL, serializes the
 * request to JSON and stores a masked copy in the DTO. It then adds fixed merchant fields and an
 * authentication hash, passes the JSON to Connection.Execute with SEND_POST, and lets
 * ContentHandler fill the response. Exceptions inside Execute are caught and become a response DTO
 * marked as failure with a result code and message, or null when even that DTO cannot be built.
 * Settings come from the shared MerchantContext.Config, and MerchantContext.RequestDtoType is
 * written here.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using jp.norvazo.tercerog.mdk.dto;

namespace jp.norvazo.tercerog.mdk
{
	public class Transaction{

		private static readonly ILog logger = LogManager.GetLogger(typeof(Transaction));
		public static string SLASH = "/";
		public static string METHOD_NAME_GET_SERVICE_TYPE = "ServiceType";
		public static string METHOD_NAME_GET_SERVICE_COMMAND = "ServiceCommand";
		public static string METHOD_NAME_GET_SERVICE_OPTION_TYPE = "ServiceOptionType";
		public static string HYPHEN = "-";
		public static string SERVICE_COMMAND_SEARCH = "Search";
		public static string SEARCH_SERVER = "search";
		public static string DUMMY_SERVER = "test";
		
		/**
		* <summary>
		* クレジットカード決済
		* </summary>
		* 
		* <returns>レスポンスオブジェクト</returns>
		* <param name="requestDto">
		* リクエストオブジェクト
		* </param>
		* 
		*/

		public object Execute(object requestDto){
			try{
				logger.Debug("Transaction.execute() start");
				/************************************
				 * レスポンスDTOクラスのインスタンス生成
				 ***********************************/
				object responseDto = GetResponseInstance(requestDto);

				// A missing response class lands in the general catch below. There
				// GetErrorResponse cannot build a DTO either, so the caller receives null.
				if(Util.IsNull(responseDto)){
					throw new Exception(new StringBuilder("Not found response dto class. [")
						.Append(GetResponseDtoName(requestDto)).Append("]").ToString());
				}

				// XML変換で利用
				MerchantContext.RequestDtoType = requestDto.GetType();

				/************************************
				 * 送信URLの作成
				 ***********************************/
				string sendUrl;
				// A local error while building or checking the URL is returned at once as an error
				// DTO. Any other exception is wrapped as MA99 and caught by the outer
				// MdkLocalException handler, which also produces an error DTO.
				try{
					sendUrl = CreateSendUrl(requestDto);

				  // ConfigのServer URLをチェックして送信先URLが適法か確認する
				  MerchantContext.Config.CheckServerUrl(sendUrl);

				}catch(MdkLocalException me){
					/****************
					 * ローカルエラーの場合
					 ***************/
					try{
						// エラー用レスポンスDTO作成
						return GetErrorResponse(requestDto
							, me.GetErrCode()
							, me.GetErrMsg());
					}
					catch(Exception re){
						/****************
				         * その他の例外発生
				         ***************/
						throw new MdkLocalException(re, "MA99", null);
					}
				}catch(Exception se){
					/****************
				     * その他の例外発生
				     ***************/
					throw new MdkLocalException(se, "MA99", new string[]{"send url does not create."});
				}

				 //configチェック
				MerchantContext.Config.CheckMerchantConfig();
				logger.Info("=========== connect url      ==> " + sendUrl);

				//UserAgentをチェックする
				string userAgent = MerchantContext.Config.GetUserAgent();

				logger.Info("=========== user agent       ==> " + userAgent);
				
				// When this configuration switch is on, the request is never sent. The thrown MA99
				// is turned into an error response by the catch below.
				if(MerchantContext.Config.IsMdkErrorReturn()){
					throw new MdkLocalException("MA99", new string[]{""});
				}

				/********************************************
				* requestDtoのプロパティの内容をJSONに変換する
				* MaskedJsonに格納
				********************************************/
				string json = JsonConvert.SerializeObject(requestDto
					, new JsonSerializerSettings
					{
						NullValueHandling = NullValueHandling.Ignore,
					    MissingMemberHandling = MissingMemberHandling.Ignore
					});
				string maskedJson = MdkUtil.MaskJson(json);
				requestDto = SetMaskedJson(requestDto,maskedJson);
				logger.Debug("========== request mct data ==> " + maskedJson);

				/****************************************
				* 固定項目をJsonに格納 
				***************************************/
				json = AppendConnectParam(json);

				/************************************
				* 送受信
				***********************************/
				//Connection クラスのインスタンス作成
				Connection connection = new Connection();
				// The body returned by Connection goes to ContentHandler, which fills the response
				// DTO created at the start.
				string body = connection.Execute(SettlementDemandServlet.SEND_POST, sendUrl, json);

				/************************************
				* レスポンス電文を受信
				***********************************/
				ContentHandler handler = new ContentHandler();
				responseDto = handler.SetResponseProperties(body, responseDto);

				logger.Info("=========== response json    ==> " + Util.DeleteReturn(responseDto.ToString()));
				logger.Debug("Transaction.execute() end");
				
				return responseDto;
			}catch(MdkLocalException ex){
				/****************
				* ローカルエラーの場合
				***************/
				logger.Debug("Transaction.execute() end");
				// If the error DTO itself cannot be built, null is returned.
				try{
					//エラー用レスポンスDTO作成
					return GetErrorResponse(requestDto,
							ex.GetErrCode(), ex.GetErrMsg());
				}catch(Exception ex2){
					//その他の例外発生
					new MdkLocalException(ex2,"MA99", null);
					return null;
				}
			}catch(Exception ex){
				//その他の例外発生
				logger.Debug("Transaction.execute() end");
				try{
					//エラー用レスポンスDTO作成
			        object dto = GetErrorResponse(requestDto,"MA99",ex.Message);
			        new MdkLocalException(ex,"MA99", null);
			        return dto;
				}catch(Exception ex2){
					//その他の例外発生
					new MdkLocalException(ex2,"MA99", null);
					return null;
				}
			}

		}
		/*------------------------------
		* 送信URLを作成する
		* @param  requestDto リクエストDTO
		* @return 送信URL
		*------------------------------*/
		private string CreateSendUrl(object requestDto)
		{
			MerchantConfig merConfig = MerchantContext.Config;

			// ServiceType and ServiceCommand are read by reflection as public instance properties,
			// so the DTO must expose both. A null value makes ToString throw.
			string url_base = merConfig.GetValue(MerchantConfig.SERVER_URL);
			// サービス種類
			String serviceType =
				requestDto.GetType().InvokeMember(METHOD_NAME_GET_SERVICE_TYPE,
					BindingFlags.InvokeMethod|BindingFlags.GetProperty|BindingFlags.Instance|BindingFlags.Public,
					null, requestDto, null).ToString();
			// サービスコマンド
			string serviceCommand =
				requestDto.GetType().InvokeMember(METHOD_NAME_GET_SERVICE_COMMAND,
					BindingFlags.InvokeMethod|BindingFlags.GetProperty|BindingFlags.Instance|BindingFlags.Public,
					null, requestDto, null).ToString();
			// アドオン付帯連携情報用に作られた仕様で取得可能な場合はその結果を返す
			string addUrlPayment = merConfig.GetValue(MerchantConfig.ADD_URL_PAYMENT);
			string addUrlPaymentVersion = merConfig.GetValue(MerchantConfig.ADD_URL_PAYMENT_VERSION);
			// The list is split on commas without trimming, so an entry must equal the service
			// type exactly. A match switches to the VTID segment and its version.
			if (merConfig.GetValue(MerchantConfig.PAYNOWID_SERVICE_TYPE).Split(',').Contains(serviceType)){
				addUrlPayment = merConfig.GetValue(MerchantConfig.ADD_URL_VTID);
				addUrlPaymentVersion = merConfig.GetValue(MerchantConfig.ADD_URL_VTID_VERSION);
			}
			// The -search suffix is added only when the payment segment was kept. For example,
			// segment pay with command Search gives pay-search.
			if(addUrlPayment == merConfig.GetValue(MerchantConfig.ADD_URL_PAYMENT) && serviceCommand == SERVICE_COMMAND_SEARCH){
				addUrlPayment = addUrlPayment + HYPHEN + SEARCH_SERVER;
			}

			//ダミー要求サーバをチェックする
			if(MerchantConfig.DUMMY_MODE == merConfig.GetValue(MerchantConfig.DUMMY_REQUEST)){
				addUrlPayment = DUMMY_SERVER + HYPHEN + addUrlPayment;
			}

			// Example: base B, segment pay, version 1.0, command Search, type card and dummy mode
			// on give B/test-pay-search/1.0/Search/card.
			return url_base
				+ SLASH + addUrlPayment
				+ SLASH + addUrlPaymentVersion
				+ SLASH + serviceCommand
				+ SLASH + serviceType;
		}

		/*------------------------------
		* レスポンスDTOのインスタンスを作成する
		* @param  requestDto リクエストDTO
		* @return レスポンスDTO
		*------------------------------*/	
		private static object GetResponseInstance(object requestDto)
		{
			try{
				string respClassName = GetResponseDtoName(requestDto);
				// For example, a.b.CardRequestDto becomes a.b.CardResponseDto, looked up in the
				// request's own assembly. If no such type exists, GetType returns null,
				// CreateInstance throws, and the method returns null.
				return Activator.CreateInstance(requestDto.GetType().Assembly.GetType(respClassName));
			}
			catch (Exception ex){
				// インスタンス生成失敗時はnullを返す
				logger.Debug("ex.Message" + ex.Message);
				logger.Debug(ex.StackTrace);
				logger.Debug("requestDto Type:"+requestDto.GetType().Name);
				
				return null;
			}
		}
		/*------------------------------
		* レスポンスDTOの名称を作成
		* @param  requestDto リクエストDTO
		* @return レスポンスDTO名称
		*------------------------------*/	
		private static string GetResponseDtoName(object requestDto)
		{
			//「RequestDto」の文字を「ResponseDto」に置き換えたDTOのパスを作る
			return requestDto.GetType().FullName.Replace(Constants.BASE_DTO_REQUEST, Constants.BASE_DTO_RESPONSE);
		}
		/*------------------------------
		* DTOにJSONをセットする
		* @param dto   DTO
		* @param maskedJson JSON文字列
		* @return JSON文字列がセットされたDTO
		*------------------------------*/	
		private static object SetMaskedJson(object dto, string maskedJson)
		{
   			 // DTOのgetMaskedLog()を取得する
    		PropertyInfo mpropinfo = dto.GetType().GetProperty(Constants.PROPERTY_MASKED_LOG);
    		// The masked JSON is stored only when MaskedLog has a public setter. The DTO passed in
    		// is returned, not a copy.
    		if (mpropinfo.GetSetMethod() != null)
    		{
        		mpropinfo.SetValue(dto, maskedJson, null);
    		}
    		return SetProperty(dto, Constants.PROPERTY_MASKED_LOG, maskedJson);
		}
		/*------------------------------
		* 表示プロパティを作る
		* @param dto   DTO
		* @param propertyName プロパティ名
		* @param value プロパティ値
		* @return 指定のプロパティが設定されたDTO(javaの仕様合わせている)
		*------------------------------*/	
		private static object SetProperty(object dto, string propertyName, string value)
		{
			// The property must exist on the DTO's type. When it has no public setter, the value
			// is silently not stored.
			PropertyInfo propinfo = dto.GetType().GetProperty(propertyName);

			if (propinfo.GetSetMethod() != null)
			{
				propinfo.SetValue(dto, value, null);
			}
			return dto;
		}
		/*------------------------------
		* 固定項目をMDKがJSON文字列に追加する
		* @param  json JSON文字列
		* @return リクエスト文字列
		*------------------------------*/	
		private string AppendConnectParam(string json)
		{
			// Without a configuration, an empty string is returned instead of JSON.
			if(MerchantContext.Config == null){
				return "";
			}
				
			//Dtoの情報をJSONに変換
			object obj = JsonConvert.DeserializeObject(json);
			
			// A JSON value that is not an object, such as an array, is returned unchanged without
			// the fixed fields or hash.
			if (obj.GetType() != typeof (JObject))
			{
				return json;
			}
			JObject jsonObject = (JObject) obj;
			
			//MDKから送信する値を取得
			string sMctId = MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_CC_ID);
  		    string sSecretKey = MerchantContext.Config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY);
  		    string dummyRequest = MerchantContext.Config.GetValue(MerchantConfig.DUMMY_REQUEST);
  		    
  		    //固定フィールドを追加する
  		    jsonObject.Add(Constants.REQUEST_ELEMENT_NAME_VERSION, MerchantContext.Config.GetValue(MerchantConfig.MDK_DTO_VERSION));
  		    // JObject.Add throws if the name already exists, so the request DTO must not serialize
  		    // txnVersion, dummyRequest or merchantCcid itself.
  		    jsonObject.Add(Constants.REQUEST_ELEMENT_NAME_DUMMY, dummyRequest);
  		    jsonObject.Add(Constants.REQUEST_ELEMENT_NAME_MCTID, sMctId);

  		    //固定フィールドを追加したDTOを、JSONに変換
  		    string addedJson = JsonConvert.SerializeObject(jsonObject);
  		    string maskedJson = MdkUtil.MaskJson(addedJson);

  		    logger.Info("=========== request mdk data ==> " + maskedJson);

			//送信電文の認証ハッシュを生成
			string sHash = HashUtils.GetInstance.GetDigest(new string[]{sMctId, addedJson, sSecretKey});
				
 			//固定項目を追加したJSONにハッシュを追加する
			jsonObject = (JObject)JsonConvert.DeserializeObject(addedJson);
			return JsonConvert.SerializeObject(new JObject
				{
					{ "params", jsonObject},
					{ Constants.REQUEST_ELEMENT_NAME_AHASH, sHash}
				}
			);
		}

		/*-------------------------
		* エラー用レスポンスDTO作成
		* @param requestDto   requestDto
		* @param vResultCode 決済サーバから返却されたエラーコード
		* @param errorMessage エラーメッセージ
		* @return データが設定されたレスポンスDTO
		*------------------------*/	
		private object GetErrorResponse(object requestDto, string vResultCode, string errorMessage){

			// エラー用のレスポンスオブジェクトを組み立てる
			object dto = GetResponseInstance(requestDto);
			// エラーフラグ設定
			dto = SetProperty(dto, Constants.RESPONSE_PROERTY_STATUS,
							  Constants.RESPONSE_STATUS_ERROR);
			
	    	// 決済サーバから返却されたエラーコードがある場合
	    	if(!Util.IsNull(vResultCode) && vResultCode.Length == 4){
	        	// A four-character code is padded to sixteen characters, so MA99 becomes
	        	// MA99000000000000. Codes of any other length are kept as they are.
	        	vResultCode += "000000000000";
	    	}

	    	// Null or empty codes and messages leave those properties unset, while Mstatus is set
	    	// to failure whenever a DTO exists.
	    	if(!Util.IsNull(vResultCode)){
					dto = SetProperty(dto,Constants.RESPONSE_PROERTY_RESULT_CODE, vResultCode);
	    	}

	    	// エラーメッセージがある場合
	    	if(!Util.IsNull(errorMessage)){
				dto = SetProperty(dto,Constants.RESPONSE_PROERTY_ERROR_MESSAGE, errorMessage);
	    	}

	    	return dto;
		}
	}
}
