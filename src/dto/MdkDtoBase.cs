using Newtonsoft.Json;

namespace jp.norvazo.tercerog.mdk.dto
{
	/// <summary>
	/// リクエストDTOの基底クラス
	/// Request DTOs are the caller's: Transaction.Execute reads ServiceType and ServiceCommand to
	/// build the send URL and sets MaskedLog to the masked request JSON. The response type is
	/// found by replacing "RequestDto" with "ResponseDto" in the request type's full name, in the
	/// request's own assembly; it needs Mstatus, VResultCode and MerrMsg, and may have ResultXml.
	/// These members are not sent as request items.
	/// </summary>
	public abstract class MdkDtoBase
	{
		/// <summary>
		/// サービス種類
		/// </summary>
		[JsonIgnore]
		public abstract string ServiceType { get; }

		/// <summary>
		/// サービスコマンド
		/// </summary>
		[JsonIgnore]
		public abstract string ServiceCommand { get; }

		/// <summary>
		/// マスク済みのリクエストJSON
		/// </summary>
		[JsonIgnore]
		public string MaskedLog { get; set; }
	}
}
