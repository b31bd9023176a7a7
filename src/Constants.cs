/*
 * Holds the library's shared string constants. They cover escape characters and their escaped
 * forms, mask markers and the mask text, and XML result element tags. They also cover the DTO
 * class-name convention and the field and property names used when building requests and reading
 * responses.
 */
namespace jp.norvazo.tercerog.mdk
{
	public static class Constants
	{
		/* 使用キャラクタセット */
		public const string DQUOTE_CHAR = "\"";
		/// <summary>
		/// Util.ValueScape uses these to replace each double quote and each ampersand with its
		/// backslash-prefixed form.
		/// </summary>
		public const string DQUOTE_CHAR_ESCAPE = "\\\"";
		public const string PARAM_UNITE_CHAR = "&";
		public const string PARAM_UNITE_CHAR_ESCAPE = "\\&";
		public const string NV_UNITE_CHAR = "=";
		public const string N_SEP = ".";            // 要素名を結合する際の区切り文字。XMLタグに使えない文字は使用しない事。

		/* その他必要な文字 */
		public const string EXPARAM_PREPOSIT = "exparam";
		
		/* マスク置換前文字列 */
		public const string ITEM_CARDNUMBER = "CARDNUMBER";
		public const string ITEM_MAILADDR = "MAILADDR";
		public const string ITEM_MAILADDRESS = "MAILADDRESS";
		
		/* マスク置き換え文字列 */
		public const string MASKED_VALUE = "******";
		
		/* 結果XMLの要素名 */
		public const string ELEM_RESULT_ROOT = "result";
		public const string ELEM_EXRESULT_ST = "<exresult>";
		public const string ELEM_EXRESULT_EN = "</exresult>";
		public const string ELEM_EXRESULT_NO = "<exresult/>";
		public const string ELEM_OPTIONS_ST = "<optionResults>";
		public const string ELEM_OPTIONS_EN = "</optionResults>";
		public const string ELEM_OPTIONS_NO = "<optionResults/>";
		
		/* XML変換で利用するクラス名 */
		public const string BASE_DTO_REQUEST = "RequestDto";
		public const string BASE_DTO_RESPONSE = "ResponseDto";
		
		/* DTOのプロパティ名 */
		public const string PROPERTY_MASKED_LOG = "MaskedLog";
		
		/* 連携情報 */
		public const string REQUEST_BODY_ELEMENT_NAME = "3gpsBody";
		public const string MERCHANT_KEY_ALIAS = "merchantKeyAlias";
		public const string TGATEWAY_KEY_ALIAS = "tgatewayKeyAlias";
		//時間のフォーマットをTGの仕様に合わせて文字列"yyyyMMddHHmmssfff"（西暦年月日時分秒）(ミリ)に決定
		public const string REQUEST_DATE_FORMAT = "yyyyMMddHHmmssfff";
		public const string PARAMATER_ENCODING = "UTF-8";

		//固定フィールドの作成
		public const string REQUEST_ELEMENT_NAME_VERSION = "txnVersion";
	    public const string REQUEST_ELEMENT_NAME_DUMMY = "dummyRequest";
	    public const string REQUEST_ELEMENT_NAME_REQDATE = "requestDatetimeGMT";
	    public const string REQUEST_ELEMENT_NAME_MCTID = "merchantCcid";
	    public const string REQUEST_ELEMENT_NAME_AHASH = "authHash";

		//レスポンスとエラーページ
		public const string RESPONSE_STATUS_ERROR = "failure";
		/// <summary>
		/// Transaction.GetErrorResponse sets these by reflection, so each must match a public
		/// property name of the response DTO exactly.
		/// </summary>
		public const string RESPONSE_PROERTY_STATUS = "Mstatus";
		public const string RESPONSE_PROERTY_RESULT_CODE = "VResultCode";
		public const string RESPONSE_PROERTY_ERROR_MESSAGE = "MerrMsg";
		public const string RESPONSE_PROERTY_RESULT_XML = "ResultXml";
		
		public const string RESOURCE_FILE_NAME_MDKDTO = "tgMdkDto.dll";
		public const string RESOURCE_FILE_MDKDTO_NAMESPACE = "jp.norvazo.tercerog.mdk.dto";

	}
}
