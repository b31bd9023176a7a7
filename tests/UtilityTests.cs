/*
 * Tests the helpers that check signed notifications and messages, encrypt bodies, pack merchant
 * data, build the three-party authentication hash and read the trad option URL. Expected digests
 * are computed independently here with SHA-256 and HMAC-SHA256, which fixes the exact input order
 * of each one. Checks that need settings run through Mdk.With.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using jp.norvazo.tercerog.mdk;
using Xunit;

namespace tgMdk.Tests
{
	public class UtilityTests
	{
		/// <summary>
		/// Must equal MERCHANT_SECRET_KEY in the shipped settings, because the expected HMAC and
		/// tripartite digest are computed with it.
		/// </summary>
		private const string SecretKey = "0123456789abcdef0123456789abcdef";

		/// <summary>
		/// Lowercase hex with no separators, for example bytes 0x0A, 0xFF give "0aff".
		/// </summary>
		private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLower(); }

		private static string Sha256Hex(string text) { return Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text))); }

		private static NameValueCollection Notification()
		{
			// authParams names, in Base64, the fields whose values are hashed. vAuthInfo is the
			// lowercase hex SHA-256 of the merchant id, those values in listed order, and the
			// password.
			return new NameValueCollection
			{
				{ "orderId", "O-1" }, { "mstatus", "success" }, { "authParams", Util.ToBase64("orderId,mstatus") },
				{ "vAuthInfo", Sha256Hex("CCID" + "O-1" + "success" + "PW") },
			};
		}

		[Fact]
		public void AuthHashMatchesTheNamedFields()
		{
			Assert.True(AuthHashUtil.CheckAuthHash(Notification(), "CCID", "PW"));
		}

		[Theory]
		[InlineData("mstatus", "failure")]
		[InlineData("authParams", null)]
		[InlineData("vAuthInfo", null)]
		public void AuthHashFailsOnAChangedOrMissingField(string name, string value)
		{
			NameValueCollection notification = Notification();
			// Setting a NameValueCollection entry to null keeps the key with a null value; that,
			// like a changed value, must make the check fail.
			notification[name] = value;
			Assert.False(AuthHashUtil.CheckAuthHash(notification, "CCID", "PW"));
		}

		private static T WithBodyCerts<T>(Func<Cipher, T> f)
		{
			string data = Path.Combine(Mdk.Root, "tests", "data");
			// Points the body-encryption settings at the certificate and key files in tests/data.
			// Cipher is created inside With, so it is built under these settings.
			return Mdk.With(Mdk.Ini("BODY_ENCRYPT_SVR_CERT_FILE=" + Path.Combine(data, "body.cer"),
				"BODY_ENCRYPT_MDK_CERT_FILE=" + Path.Combine(data, "body.pfx"), "BODY_ENCRYPT_MDK_CERT_PASSWORD=test"), () => f(new Cipher()));
		}

		[Fact]
		public void CipherRoundTripGivesTheTextBack()
		{
			const string text = "{\"orderId\":\"注文-1\",\"amount\":\"1000\"}&x=1";
			Assert.Equal(text, WithBodyCerts(c => c.Decryption(c.Encryption(text))));
		}

		[Fact]
		public void CipherErrorsAreReportedWithTheirCodes()
		{
			string encrypted = WithBodyCerts(c => c.Encryption("payload"));
			// Swaps character 100 of the Base64 text for another valid one. Both that text and a
			// 40-character prefix must fail decryption with MA06, and encrypting null must give
			// MA04.
			string tampered = encrypted.Substring(0, 100) + (encrypted[100] == 'A' ? 'B' : 'A') + encrypted.Substring(101);
			foreach (string bad in new[] { tampered, encrypted.Substring(0, 40) })
				Assert.Equal("MA06", Assert.Throws<MdkLocalException>(() => WithBodyCerts(c => c.Decryption(bad))).GetErrCode());
			Assert.Equal("MA04", Assert.Throws<MdkLocalException>(() => WithBodyCerts(c => c.Encryption(null))).GetErrCode());
		}

		[Fact]
		public void MerchantDataComesBackEqualAndTamperedDataGivesNull()
		{
			Hashtable table = new Hashtable { { "name", "山田 太郎&Co" }, { "back", "https://shop.example/?a=1&b=2" } };
			Mdk.With(Mdk.Ini(), () =>
			{
				string md = MerchantUtility.CreateMerchantData(table);
				Hashtable back = MerchantUtility.AnalyzeMerchantData(md);
				// Entries are compared sorted by key because Hashtable order is undefined; values
				// with spaces, '&' and a URL query must come back equal.
				Assert.Equal(table.Cast<DictionaryEntry>().OrderBy(e => e.Key), back.Cast<DictionaryEntry>().OrderBy(e => e.Key));
				// Decodes the packed text, changes "Co" to "Cx" and re-encodes it;
				// AnalyzeMerchantData must then return null instead of throwing.
				string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(md)).Replace("Co", "Cx")));
				Assert.Null(MerchantUtility.AnalyzeMerchantData(tampered));
				return 0;
			});
		}

		private static string HmacHeader(string body, string hexKey)
		{
			// Turns the hex key into bytes two characters at a time, for example "a1b2c3" gives
			// 0xA1, 0xB2, 0xC3. The header is "alg=sha256;s=shop-1;v=" followed by the hex HMAC of
			// the body.
			byte[] key = Enumerable.Range(0, hexKey.Length / 2).Select(i => Convert.ToByte(hexKey.Substring(i * 2, 2), 16)).ToArray();
			return "alg=sha256;s=shop-1;v=" + Hex(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(body)));
		}

		[Fact]
		public void CheckMessageVerifiesTheHmacWithTheConfiguredOrGivenKey()
		{
			const string body = "orderId=O-1&mstatus=success";
			Mdk.With(Mdk.Ini(), () =>
			{
				// The two-argument CheckMessage uses the configured key and the three-argument one
				// the given hex key. A header with no v= part fails, and getSecret returns the s=
				// value.
				Assert.True(MerchantUtility.CheckMessage(body, HmacHeader(body, SecretKey)));
				Assert.False(MerchantUtility.CheckMessage(body + "&x", HmacHeader(body, SecretKey)));
				Assert.True(MerchantUtility.CheckMessage("a1b2c3", body, HmacHeader(body, "a1b2c3")));
				Assert.False(MerchantUtility.CheckMessage(body, "alg=sha256;s=shop-1"));
				Assert.Equal("shop-1", MerchantUtility.getSecret(HmacHeader(body, SecretKey)));
				return 0;
			});
		}

		[Fact]
		public void TripartiteAuthHashHoldsIdDateAndDigest()
		{
			string hash = Mdk.With(Mdk.Ini(), () => MerchantUtility.GetTripartiteAuthHash());
			// The hash is Base64 of the merchant id, '-', 24 Base64 characters for the 17-byte
			// timestamp, '-', then Base64 of the hex SHA-256 of id, timestamp and secret key.
			string id = Util.ToBase64("MERCHANT-0001") + "-";
			Assert.StartsWith(id, hash);
			string date = Encoding.UTF8.GetString(Util.FromBase64(hash.Substring(id.Length, 24)));
			Assert.Matches("^[0-9]{17}$", date);
			// yyyyMMddHHmmssfff yields exactly 17 digits, and the time must lie within the last
			// minute in UTC.
			Assert.InRange(DateTime.ParseExact(date, "yyyyMMddHHmmssfff", null), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
			Assert.Equal('-', hash[id.Length + 24]);
			Assert.Equal(Sha256Hex("MERCHANT-0001" + date + SecretKey), Encoding.UTF8.GetString(Util.FromBase64(hash.Substring(id.Length + 25))));
		}

		[Fact]
		public void TradUrlIsTheUrlOfTheTradOption()
		{
			// GetTradUrl returns the url of the entry whose optionName is trad, and null when no
			// entry has that name; an empty string makes the constructor throw MA99.
			Assert.Equal("https://pay.example/trad", new ResElementProcessor(
				"{\"optionResults\":[{\"optionName\":\"other\",\"url\":\"https://pay.example/other\"},{\"optionName\":\"trad\",\"url\":\"https://pay.example/trad\"}]}").GetTradUrl());
			Assert.Null(new ResElementProcessor("{\"optionResults\":[{\"optionName\":\"other\",\"url\":\"u\"}]}").GetTradUrl());
			Assert.Equal("MA99", Assert.Throws<MdkLocalException>(() => new ResElementProcessor("")).GetErrCode());
		}
	}
}
