/*
 * Masks sensitive string values in a JSON text and returns it re-serialized. Objects and arrays
 * are walked recursively. Each string property is masked when the merchant configuration flags its
 * name. Mail addresses keep the part from "@" on, card numbers keep the first six and last two
 * digits, and other values become asterisks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace jp.norvazo.tercerog.mdk
{
	internal class MdkUtil
	{
		public static string MaskJson(string json)
		{
			object dy = JsonConvert.DeserializeObject(json);

			// Other top-level tokens, such as a bare string, are re-serialized unchanged.
			if (dy.GetType() == typeof(JObject))
			{
				ParseJavaScriptObject((JObject)dy);
			}
			else if (dy.GetType() == typeof(JArray))
			{
				ParseJavaScriptArray((JArray)dy);
			}

			return JsonConvert.SerializeObject(dy);
		}

		/// <summary>
		/// マスク処理
		/// </summary>
		/// <param name="propertyName">プロパティ名称</param>
		/// <param name="propertyValue">プロパティ値</param>
		/// <returns>マスク済み値</returns>
		private static string GetMaskedValue(string propertyName, string propertyValue)
		{
			if (propertyName == null || propertyValue == null)
			{
				return null;
			}
			if (MerchantContext.Config.IsNeedMask(propertyName))
			{
				if (propertyName.ToUpper().Contains(Constants.ITEM_MAILADDR) || propertyName.ToUpper().Contains(Constants.ITEM_MAILADDRESS))
				{
					int iAtPos = propertyValue.IndexOf('@');
					if (iAtPos >= 1)
					{
						return new string('*', iAtPos) + propertyValue.Substring(iAtPos);
					}
					return propertyValue;
				}
				else if (propertyName.ToUpper().Contains(Constants.ITEM_CARDNUMBER))
				{
					string workCardNumber = propertyValue.Replace("-", "");
					// With hyphens removed, "4111-1111-1111-1111" has 16 digits and becomes
					// "411111" + 8 asterisks + "11". Fewer than 9 digits become all asterisks.
					if (workCardNumber.Length >= 9)
					{
						return workCardNumber.Substring(0, 6) + new string('*', workCardNumber.Length - 8) + workCardNumber.Substring(workCardNumber.Length - 2, 2);
					}
					else
					{
						return new string('*', workCardNumber.Length);
					}
				}
				else
				{
					// A flagged value of any other kind keeps only its length: "secret" becomes
					// "******".
					return new string('*', propertyValue.Length);
				}
			}
			else
			{
				return propertyValue;
			}
		}

		/// <summary>
		/// json中のjObject型の各要素を解析する
		/// </summary>
		/// <param name="obj">jobject型</param>
		private static void ParseJavaScriptObject(IDictionary<string, JToken> obj)
		{
			// New values are gathered first and written after the loop, because assigning into obj
			// while it is enumerated would break the enumeration.
			List<KeyValuePair<string, string>> rep = new List<KeyValuePair<string, string>>();

			foreach (KeyValuePair<string, JToken> property in obj)
			{
				JToken sub = property.Value;
				if (sub != null)
				{
					if (sub.GetType() == typeof(JValue))
					{
						// Only string values are masked. Numbers, booleans and nulls are left as
						// they are.
						if (sub.Type == JTokenType.String)
						{
							KeyValuePair<string, string> val = new KeyValuePair<string, string>(property.Key, sub.Value<string>());
							rep.Add(val);
						}
					}
					else if (sub.GetType() == typeof(JArray))
					{
						ParseJavaScriptArray(sub);
					}
					else if (sub.GetType() == typeof(JObject))
					{
						ParseJavaScriptObject((JObject)sub);
					}
				}
			}
			foreach (KeyValuePair<string, string> property in rep)
			{
				obj[property.Key] = GetMaskedValue(property.Key, property.Value);
			}
		}

		/// <summary>
		/// json中のarray型の各要素を解析する
		/// </summary>
		/// <param name="obj">array型</param>
		private static void ParseJavaScriptArray(IEnumerable<JToken> obj)
		{
			foreach (JToken sub in obj)
			{
				if (sub.GetType() == typeof(JArray))
				{
					ParseJavaScriptArray(sub);
				}
				else if (sub.GetType() == typeof(JValue))
				{
					// Scalars directly inside an array have no property name, so they are never
					// masked.
					continue;
				}
				else if (sub.GetType() == typeof(JObject))
				{
					ParseJavaScriptObject((JObject)sub);
				}
			}
		}
	}
}
