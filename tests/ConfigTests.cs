/*
 * Tests that MerchantConfig reports a missing required setting by error code and item name. Values
 * are read from the settings file and are then replaced by those set on MerchantContext. Each
 * check runs inside Mdk.With, on a fresh thread configured from an edited copy of src/3GPSMDK.ini.
 */
using jp.norvazo.tercerog.mdk;
using Xunit;

namespace tgMdk.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void MissingRequiredItemIsReportedWithItsName()
		{
			// The bare name removes the MERCHANT_CC_ID line entirely, and CheckMerchantConfig must
			// then throw MA01 with that key in the message.
			MdkLocalException e = Assert.Throws<MdkLocalException>(() =>
				Mdk.With(Mdk.Ini("MERCHANT_CC_ID"), () => { MerchantContext.Config.CheckMerchantConfig(); return 0; }));
			Assert.Equal("MA01", e.GetErrCode());
			Assert.Equal("設定ファイルの項目 MERCHANT_CC_ID が設定されていません。", e.GetErrMsg());
		}

		[Fact]
		public void SettingsAreReadCheckedAndOverridden()
		{
			// READ_TIMEOUT and PROXY_SERVER_URL are removed and CONNECTION_TIMEOUT is set to 12.
			// The test expects READ_TIMEOUT to still read "12" without its own line, and
			// ThroughProxy to be false without a proxy URL.
			Mdk.With(Mdk.Ini("READ_TIMEOUT", "CONNECTION_TIMEOUT=12", "PROXY_SERVER_URL"), () =>
			{
				MerchantConfig config = MerchantContext.Config;
				Assert.Equal("MERCHANT-0001", config.GetValue(MerchantConfig.MERCHANT_CC_ID));
				Assert.Equal("payment", config.GetValue(MerchantConfig.ADD_URL_PAYMENT));
				Assert.Equal("12", config.GetValue(MerchantConfig.READ_TIMEOUT));
				Assert.Equal(12, config.GetIntValue(MerchantConfig.CONNECTION_TIMEOUT));
				Assert.False(config.ThroughProxy());
				// The asserts after CheckMerchantConfig expect these MerchantContext values to
				// replace the ones read from the file.
				MerchantContext.MerchantCCID = "MERCHANT-0002";
				MerchantContext.MerchantSecretKey = "abcd";
				MerchantContext.DummyRequset = "1";
				MerchantContext.ConnectionTimeout = "5";
				MerchantContext.ReadTimeout = "7";
				config.CheckMerchantConfig();
				Assert.Equal("MERCHANT-0002", config.GetValue(MerchantConfig.MERCHANT_CC_ID));
				Assert.Equal("abcd", config.GetValue(MerchantConfig.MERCHANT_SECRET_KEY));
				Assert.Equal("1", config.GetValue(MerchantConfig.DUMMY_REQUEST));
				Assert.Equal("5", config.GetValue(MerchantConfig.CONNECTION_TIMEOUT));
				Assert.Equal("7", config.GetValue(MerchantConfig.READ_TIMEOUT));
				return 0;
			});
		}
	}
}
