/*
 * Tests how Transaction.Execute turns bad settings, connection failures and HTTP error statuses
 * into a failure reply with a code and message instead of an exception. They also cover how the
 * send URL is built, how a proxy tunnel is used, and how ContentHandler lifts the result object
 * and masks items. Each network case points HOST_URL or PROXY_SERVER_URL at a Listener that
 * records request lines and replays fixed replies.
 */
using jp.norvazo.tercerog.mdk;
using Xunit;

namespace tgMdk.Tests
{
	public class TransactionTests
	{
		/// <summary>
		/// The fields sit inside a "result" object, which the response handler lifts onto the
		/// response DTO.
		/// </summary>
		private const string Reply = "{\"result\":{\"mstatus\":\"success\",\"vResultCode\":\"A001000000000000\",\"orderId\":\"ORDER-9\"}}";

		private static CardResponseDto Send(Listener listener, CardRequestDto request, params string[] changes)
		{
			return Mdk.Execute(Mdk.IniAt(listener.Port, changes), request);
		}

		private static void AssertFailure(CardResponseDto response, string code, string message)
		{
			Assert.Equal("failure", response.Mstatus);
			// A code is four characters padded with twelve zeros, for example MF02 becomes
			// MF02000000000000.
			Assert.Equal(code + "000000000000", response.VResultCode);
			Assert.Equal(message, response.MerrMsg);
		}

		[Theory]
		[InlineData("MERCHANT_SECRET_KEY", "MA01", "設定ファイルの項目 MERCHANT_SECRET_KEY が設定されていません。")]
		[InlineData("DUMMY_REQUEST=2", "MA02", "設定ファイルの項目 DUMMY_REQUEST の値 2 が不正です。")]
		[InlineData("MDK_ERROR_MODE=x", "MA02", "設定ファイルの項目 MDK_ERROR_MODE の値 x が不正です。")]
		[InlineData("ALLOW_HTTP", "MA02", "設定ファイルの項目 HOST_URL の値 http://127.0.0.1:18080/payment/v1/Authorize/card が不正です。")]
		public void BadSettingsComeBackAsFailure(string change, string code, string message)
		{
			// Uses the shipped HOST_URL unchanged. The ALLOW_HTTP case shows an http host being
			// refused once ALLOW_HTTP is removed, with the message quoting the full send URL.
			AssertFailure(Mdk.Execute(Mdk.Ini(change), new CardRequestDto()), code, message);
		}

		[Fact]
		public void NothingListeningIsAConnectFailure()
		{
			// Nothing listens on the port FreePort returns, so the connection is refused and
			// reported as MF02.
			AssertFailure(Mdk.Execute(Mdk.IniAt(Mdk.FreePort()), new CardRequestDto()), "MF02", "接続先に接続できません。");
		}

		[Theory]
		[InlineData("500 Internal Server Error", "MF05", "接続先でエラーが発生しました。(500 Internal Server Error)")]
		[InlineData("502 Bad Gateway", "MF06", "接続先でエラーが発生しました。(502 Bad Gateway)")]
		[InlineData("503 Service Unavailable", "MF07", "接続先が利用できません。(503 Service Unavailable)")]
		[InlineData("404 Not Found", "MF02", "接続先に接続できません。")]
		public void HttpErrorStatusesMapToTheirCodes(string status, string code, string message)
		{
			// Only a status line is sent; 404 has no code of its own here and comes back as MF02
			// without the status text.
			using (Listener listener = new Listener("HTTP/1.0 " + status + "\r\n\r\n"))
				AssertFailure(Send(listener, new CardRequestDto()), code, message);
		}

		[Theory]
		[InlineData("card", "Search", "DUMMY_REQUEST=0", "POST /payment-search/v1/Search/card HTTP/1.0")]
		[InlineData("account", "Search", "DUMMY_REQUEST=0", "POST /vtid/v1/Search/account HTTP/1.0")]
		[InlineData("card", "Authorize", "DUMMY_REQUEST=1", "POST /test-payment/v1/Authorize/card HTTP/1.0")]
		public void SendUrlFollowsCommandServiceTypeAndDummyMode(string type, string command, string dummy, string requestLine)
		{
			// Request lines have the form /base/v1/command/serviceType. Search uses payment-search
			// for card and vtid for account, and DUMMY_REQUEST=1 turns payment into test-payment.
			using (Listener listener = new Listener(Listener.Ok(Reply)))
			{
				Assert.Equal("success", Send(listener, new CardRequestDto(type, command), dummy).Mstatus);
				Assert.Equal(new[] { requestLine }, listener.Requests);
			}
		}

		[Fact]
		public void ReplyComesThroughAProxyTunnel()
		{
			// One connection carries both steps: the proxy answers the CONNECT, then the same
			// socket gets the POST and its reply. The CONNECT target is the host and port of the
			// shipped HOST_URL.
			using (Listener proxy = new Listener("HTTP/1.0 200 Connection established\r\n\r\n", Listener.Ok(Reply)))
			{
				CardResponseDto response = Mdk.Execute(Mdk.Ini("PROXY_SERVER_URL=http://127.0.0.1:" + proxy.Port), new CardRequestDto());
				Assert.Equal("ORDER-9", response.OrderId);
				Assert.Equal(new[] { "CONNECT 127.0.0.1:18080 HTTP/1.0", "POST /payment/v1/Authorize/card HTTP/1.0" }, proxy.Requests);
			}
		}

		[Fact]
		public void ProxyRefusingTheTunnelIsAProxyFailure()
		{
			// A non-200 answer to CONNECT becomes MF01, and the status code is appended to the
			// message.
			using (Listener proxy = new Listener("HTTP/1.0 407 Proxy Authentication Required\r\n\r\n"))
				AssertFailure(Mdk.Execute(Mdk.Ini("PROXY_SERVER_URL=http://127.0.0.1:" + proxy.Port), new CardRequestDto()),
					"MF01", "プロキシサーバに接続できません。407");
		}

		[Fact]
		public void ResultIsLiftedAndMaskedItemsAreHiddenInResultXml()
		{
			// The outer mstatus is success and the nested one is failure; the asserts show the
			// outer value kept and the other result fields joined to it.
			string json = "{\"mstatus\":\"success\",\"result\":{\"mstatus\":\"failure\",\"orderId\":\"O-1\",\"cardNumber\":\"4111-1111-1111-1111\","
				+ "\"mailAddress\":\"taro@example.jp\",\"securityCode\":\"123\"}}";
			CardResponseDto response = Mdk.With(Mdk.Ini(), () => (CardResponseDto)new ContentHandler().SetResponseProperties(json, new CardResponseDto()));
			Assert.Equal("success", response.Mstatus);
			Assert.Equal("O-1", response.OrderId);
			// The card digits keep six leading and two trailing digits with the dashes dropped.
			// The mail address keeps its domain, and the three-digit security code becomes ***.
			Assert.Equal("{\"mstatus\":\"success\",\"orderId\":\"O-1\",\"cardNumber\":\"411111********11\",\"mailAddress\":\"****@example.jp\",\"securityCode\":\"***\"}",
				response.ResultXml);
		}
	}
}
