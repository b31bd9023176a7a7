using jp.norvazo.tercerog.mdk;
using Xunit;

namespace tgMdk.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void MissingRequiredItemIsReportedWithItsName()
		{
			MdkLocalException e = Assert.Throws<MdkLocalException>(() =>
				Mdk.With(Mdk.Ini("MERCHANT_CC_ID"), () => { MerchantContext.Config.CheckMerchantConfig(); return 0; }));
			Assert.Equal("MA01", e.GetErrCode());
			Assert.Equal("設定ファイルの項目 MERCHANT_CC_ID が設定されていません。", e.GetErrMsg());
		}
	}
}
