/*
 * Builds a typed response object from a JSON string. When the top-level object has a "result"
 * member, its properties are lifted to the top level first. The merged JSON is then deserialized
 * into the runtime type of the passed object. If that type has the result-XML property, a masked
 * copy of the JSON is stored there.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
namespace jp.norvazo.tercerog.mdk
{
	public class ContentHandler
	{
		public object SetResponseProperties(string resultJson, object response)
		{
			Type type = response.GetType();


			object obj = JsonConvert.DeserializeObject(resultJson);

			if (obj.GetType() == typeof(JObject))
			{
				JObject json = (JObject)obj;
				JToken resultToken;
				// The name lookup ignores case. An inner property whose name already exists at the
				// top level is skipped, so {"a":1,"result":{"a":2,"b":3}} becomes {"a":1,"b":3}.
				if (json.TryGetValue("result", StringComparison.InvariantCultureIgnoreCase, out resultToken))
				{
					json.Remove("result");

					var topLevelKeys = ((IDictionary<string, JToken>)json).Keys;

					foreach (var innerChild in resultToken.Children())
					{
						var innerProperty = (JProperty)innerChild;
						if (!topLevelKeys.Contains(innerProperty.Name))
						{
							json.Add(innerProperty);
						}
					}

					resultJson = JsonConvert.SerializeObject(json);
				}
			}

			// A new instance replaces the argument, so the passed object only supplies the target
			// type.
			response = JsonConvert.DeserializeObject(resultJson, type);
			PropertyInfo resultXmlPropInfo = type.GetProperty(Constants.RESPONSE_PROERTY_RESULT_XML);
			if (resultXmlPropInfo != null)
			{
				//cardnumber等のマスク処理を共通化する為にMdkUtilでマスク処理
				String maskedResultJson = MdkUtil.MaskJson(resultJson);
				resultXmlPropInfo.SetValue(response, maskedResultJson, null);
			}

			return response;
		}
	}
}
