/*
 * Command-line example that sends one card authorization. It checks for the three required
 * arguments and sets up basic log4net output. It then points MdkContext at the settings file,
 * either the optional fourth argument or src/3GPSMDK.ini. Next it builds the request DTO from the
 * arguments, executes it through Transaction and prints the status fields of the reply.
 */
using System;
using System.IO;
using jp.norvazo.tercerog.mdk;
using jp.norvazo.tercerog.mdk.dto;

namespace CardAuthorize
{
	/// <summary>The caller's request DTO for a card authorization.</summary>
	public class CardAuthorizeRequestDto : MdkDtoBase
	{
		/// <summary>
		/// These two values pick the send URL; with the shipped settings, card and Authorize are
		/// posted to /payment/v1/Authorize/card.
		/// </summary>
		public override string ServiceType { get { return "card"; } }
		public override string ServiceCommand { get { return "Authorize"; } }
		public string OrderId { get; set; }
		public string Amount { get; set; }
		public string CardNumber { get; set; }
	}

	/// <summary>The response DTO that Transaction finds by the request DTO's name.</summary>
	public class CardAuthorizeResponseDto
	{
		public string Mstatus { get; set; }
		public string VResultCode { get; set; }
		public string MerrMsg { get; set; }
		public string ResultXml { get; set; }
		public string OrderId { get; set; }
	}

	public static class Program
	{
		/// <summary>Usage: CardAuthorize.exe ORDER_ID AMOUNT CARD_NUMBER [3GPSMDK.ini]</summary>
		public static int Main(string[] args)
		{
			// Exits with code 2 before touching settings or the network when any of the three
			// required arguments is missing.
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: CardAuthorize.exe ORDER_ID AMOUNT CARD_NUMBER [3GPSMDK.ini]");
				return 2;
			}
			log4net.Config.BasicConfigurator.Configure();
			// The default is a relative path, so FileInfo resolves it against the current working
			// directory, not the executable's folder.
			MdkContext.Configure(new FileInfo(args.Length > 3 ? args[3] : "src/3GPSMDK.ini"));
			CardAuthorizeRequestDto request = new CardAuthorizeRequestDto { OrderId = args[0], Amount = args[1], CardNumber = args[2] };
			// The cast throws InvalidCastException if Execute returns any type other than
			// CardAuthorizeResponseDto.
			CardAuthorizeResponseDto response = (CardAuthorizeResponseDto)new Transaction().Execute(request);
			Console.WriteLine("Mstatus:     " + response.Mstatus);
			Console.WriteLine("VResultCode: " + response.VResultCode);
			Console.WriteLine("MerrMsg:     " + response.MerrMsg);
			Console.WriteLine("ResultXml:   " + response.ResultXml);
			return 0;
		}
	}
}
