/*
 * End-to-end payment tests. Each test starts the Python gateway script from the stubs folder on a
 * free local port with its own settings file. It then runs a card authorization against that
 * script using client settings that may differ, such as a wrong secret key. Success is checked
 * together with masking of the card number in both the reply's ResultXml and the request's
 * MaskedLog.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tgMdk.Tests
{
	public class PaymentTests
	{
		/// <summary>Starts the gateway stand-in with the shipped settings on a free port, and pays through it with the changes given.</summary>
		private static CardResponseDto Pay(CardRequestDto request, params string[] changes)
		{
			int port = Mdk.FreePort();
			string gatewayIni = Path.GetTempFileName();
			// The gateway gets the settings unchanged at this port. The changes apply only to the
			// client side, which is how a mismatched secret key is produced.
			File.WriteAllText(gatewayIni, Mdk.IniAt(port));
			ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(Mdk.Root, "stubs", "gateway.py") + "\" \"" + gatewayIni + "\"")
				{ UseShellExecute = false, RedirectStandardOutput = true };
			using (Process gateway = Process.Start(start))
			{
				try
				{
					// Blocks until the script writes its first output line, so the request is sent
					// only after it has started; Kill and the file cleanup run even if Execute
					// throws.
					gateway.StandardOutput.ReadLine();
					return Mdk.Execute(Mdk.IniAt(port, changes), request);
				}
				finally { gateway.Kill(); File.Delete(gatewayIni); }
			}
		}

		private static CardRequestDto Card()
		{
			return new CardRequestDto { OrderId = "ORDER-1", Amount = "1000", CardNumber = "4111111111111111" };
		}

		[Fact]
		public void AuthorizationSucceedsWithTheCardNumberMasked()
		{
			CardRequestDto request = Card();
			CardResponseDto response = Pay(request);
			Assert.Equal("success", response.Mstatus);
			Assert.Equal("A001000000000000", response.VResultCode);
			Assert.Equal("ORDER-1", response.OrderId);
			// The card number keeps its first six and last two digits: 4111111111111111 becomes
			// 411111********11. The next assert checks that the full number appears in neither
			// string.
			Assert.Contains("\"CardNumber\":\"411111********11\"", response.ResultXml);
			Assert.Contains("\"CardNumber\":\"411111********11\"", request.MaskedLog);
			Assert.DoesNotContain("4111111111111111", response.ResultXml + request.MaskedLog);
		}

		[Fact]
		public void WrongSecretKeyIsRefusedByTheGateway()
		{
			// Only the client's key differs from the gateway's, so the gateway answers failure
			// with E002.
			CardResponseDto response = Pay(Card(), "MERCHANT_SECRET_KEY=fedcba9876543210");
			Assert.Equal("failure", response.Mstatus);
			Assert.Equal("E002000000000000", response.VResultCode);
		}
	}
}
