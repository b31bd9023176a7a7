/*
 * Flattens a DTO into the name=value string sent to the server, plus a parallel masked string for
 * logging. SetMdkDto starts a recursive reflection walk in GetNVString that collects NameValueItem
 * entries. Strings become leaves and string arrays become indexed leaves; object arrays and other
 * objects are descended into with their path as prefix. Each item is then written as "path=escaped
 * value&" and as "name:masked value" plus spaces. CnvName camel-cases and may prefix the names,
 * and GetMaskedValue transforms the logged values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// DTOから通信用のNVの文字列を作成するユーティリティークラス
	/// </summary>
	class NVQuery
	{
		public NVQuery()
		{
		}

		#region property

		private string nameValue;
		/// <summary>
		/// 通信用のNVの文字列
		/// </summary>
		public string NameValue
		{
			get { return nameValue; }
			set { nameValue = value; }
		}

		private string maskedNameValue;
		/// <summary>
		/// マスクする項目はマスクした状態の通信用のNVの文字列
		/// </summary>
		public string MaskedNameValue
		{
			get { return maskedNameValue; }
			set { maskedNameValue = value; }
		}

		#endregion

		#region create or update

		/// <summary>
		/// DTOから通信用のNVの文字列とマスク済みの文字列を設定する
		/// </summary>
		/// <param name="command">DTO</param>
		public void SetMdkDto(object command)
		{
			//項目リスト
			List<NameValueItem> itemList = new List<NameValueItem>();
			//再帰的に配置文字列組み立て
			itemList = GetNVString(command, itemList, "");

			//それぞれをstringに変換
			StringBuilder nvStr = new StringBuilder();
			StringBuilder maskStr = new StringBuilder();
			foreach (NameValueItem item in itemList)
			{
				// The query form uses the full path and Util.ValueScape, as in
				// "orderId=123&items[0].name=x". The log form uses only the bare property name.
				nvStr.Append(item.Name).Append("=").Append(Util.ValueScape(item.InnerValue)).Append("&");
				maskStr.Append(item.ChildName).Append(":").Append(GetMaskedValue(item.Name, item.InnerValue)).Append("     ");
			}

			//末尾の余分な文字を削除
			if (nvStr.Length > 0)
			{
				// Drops the final '&' so the query ends without a separator.
				nvStr.Remove(nvStr.Length - 1, 1);
				maskStr.Remove(maskStr.Length - 1, 1);
			}

			this.NameValue = nvStr.ToString();
			this.MaskedNameValue = maskStr.ToString();
		}

		#endregion

		#region private method

		/// <summary>
		/// DTOから通信用のNameValueの文字列を作成する
		/// 内部クラスは再帰的に解析、処理する。
		/// </summary>
		/// <param name="commandObj">DTO</param>
		/// <param name="nvList">文字列を組み立てた結果達</param>
		/// <param name="parentName">親の項目名</param>
		/// <returns>文字列を組み立てた結果達</returns>
		private static List<NameValueItem> GetNVString(object commandObj, List<NameValueItem> nvList, string parentName)
		{
			//リフレクションで対象DTOの項目を取得
			PropertyInfo[] fields = commandObj.GetType().GetProperties();
			// Visits the public properties of the runtime type, skipping write-only properties and
			// values that Util.IsNull rejects.
			foreach (PropertyInfo field in fields)
			{
				//setterしか存在しない場合は無視
				if (field.GetGetMethod() == null)
				{
					continue;
				}

				//項目の値を取得
				object obj = field.GetValue(commandObj, null);

				//値が存在しない場合は無視
				if (Util.IsNull(obj))
				{
					continue;
				}

				//Nameの組み立て
				if (obj is String)
				{
					//ネームの作成
					StringBuilder itemName = new StringBuilder();
					// A leaf name is "<parent>.<camelName>" inside a nested object, such as
					// "payment.amount", or just the camel name at top level.
					if (!Util.IsNull(parentName))
					{
						itemName.Append(parentName + ".");
					}
					itemName.Append(CnvName(commandObj, field.Name));

					//リストに格納
					nvList.Add(new NameValueItem(itemName.ToString(), field.Name, (String)field.GetValue(commandObj, null)));
				}
				//String[]の場合
				else if (obj is String[])
				{
					//キャストして格納しておく
					string[] arr = (String[])field.GetValue(commandObj, null);
					// A string[] must be tested before object[] because array covariance makes it
					// an object[] too. Each element becomes its own "name[i]" leaf.
					if (arr == null || arr.Length == 0)
					{
						continue;
					}

					//配列の場合はループを回して項目を設定する
					for (int i = 0; i < arr.Length; i++)
					{
						StringBuilder itemName = new StringBuilder();
						if (!Util.IsNull(parentName))
						{
							itemName.Append(parentName).Append(".");
						}
						itemName.Append(CnvName(commandObj, field.Name)).Append("[").Append(Convert.ToString(i)).Append("]");

						//リストに格納
						nvList.Add(new NameValueItem(itemName.ToString(), field.Name, arr[i]));
					}
				}
				//object[]の場合
				else if (obj is Object[])
				{
					//キャストして格納しておく
					object[] arr = (Object[])field.GetValue(commandObj, null);
					if (arr == null || arr.Length == 0)
					{
						continue;
					}

					//配列の場合はループを回して項目を設定する
					for (int i = 0; i < arr.Length; i++)
					{
						StringBuilder itemName = new StringBuilder();
						//親項目名の入力チェック
						if (!Util.IsNull(parentName))
						{
							itemName.Append(parentName);
							itemName.Append(".");
						}
						// Each element is walked with prefix "name[i]", so a property Items
						// holding objects with Name produces "items[0].name", "items[1].name" and
						// so on.
						itemName.Append(CnvName(commandObj, field.Name)).Append("[").Append(Convert.ToString(i)).Append("]");

						//オブジェクトの再帰呼び出し
						nvList = GetNVString(arr[i], nvList, itemName.ToString());
					}
				}
				//内部クラスとして解析
				else
				{
					// Any other non-null value, whatever its type, is walked as a nested object
					// through its public readable properties.
					if (obj != null)
					{
						//親情報の取得
						StringBuilder itemName = new StringBuilder();
						if (!Util.IsNull(parentName))
						{
							itemName.Append(parentName).Append(".");
						}
						itemName.Append(CnvName(commandObj, field.Name));

						//再帰呼出し(objは内部クラスであり、処理を任せる。)
						nvList = GetNVString(obj, nvList, itemName.ToString());
					}
				}
			}
			// The same list instance passes through every recursive call and comes back filled in
			// traversal order.
			return nvList;
		}

		/// <summary>
		/// 先頭のみを小文字に変更する
		/// </summary>
		/// <param name="obj">DTO</param>
		/// <param name="name">変更する文字列</param>
		/// <returns>Var -> var</returns>
		private static string CnvName(object obj, string name)
		{
			// Lowercases only the first character, so "OrderId" becomes "orderId".
			StringBuilder itemName = new StringBuilder(name.Substring(0, 1).ToLower()).Append(name.Substring(1, name.Length - 1));
			// When the object's direct base class is named MdkDtoBase and IsExparam returns true,
			// the name is prefixed with Constants.EXPARAM_PREPOSIT joined by Constants.N_SEP.
			if (obj.GetType().BaseType.Name == "MdkDtoBase" && MerchantContext.Config.IsExparam(itemName.ToString()))
			{
				return Constants.EXPARAM_PREPOSIT + Constants.N_SEP + itemName.ToString();
			}
			return itemName.ToString();
		}

		/// <summary>
		/// 保護すべき項目かどうかを判定する
		/// </summary>
		/// <param name="itemName">項目名</param>
		/// <param name="itemValue">項目の値</param>
		/// <returns>マスク項目の場合はマスク結果</returns>
		private static string GetMaskedValue(string itemName, string itemValue)
		{
			// Reduces a path to its last segment without the index before asking the config, so
			// "items[0].cardNumber" becomes "cardNumber" and "tags[2]" becomes "tags".
			string[] itemArray = itemName.Split('.');
			string name = itemArray[itemArray.Length - 1];
			int idPos = name.IndexOf("[");
			if (idPos > -1)
			{
				name = name.Substring(0, idPos);
			}
			if (!MerchantContext.Config.IsNeedMask(name))
			{
				if (String.Compare(Constants.ITEM_CARDNUMBER, name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (itemValue.Length > 3)
					{
						// Keeps the first four characters and appends twelve asterisks, so
						// "4111222233334444" becomes "4111************". Values of three
						// characters or fewer are kept whole before the asterisks.
						return itemValue.Substring(0, 4) + "************";
					}
					else
					{
						return itemValue.Substring(0, itemValue.Length) + "************";
					}
				}
				else
				{
					return Constants.MASKED_VALUE;
				}
			}
			return itemValue;
		}
		#endregion

		/// <summary>
		/// 値を保持するためのクラス
		/// </summary>
		private class NameValueItem
		{
			private string name;
			/// <summary>
			/// 項目のパスも含めた名前
			/// </summary>
			public string Name
			{
				get { return name; }
			}

			private string childName;
			/// <summary>
			/// 項目のパスを除いた名前
			/// </summary>
			public string ChildName
			{
				get { return childName; }
			}

			private string innerValue;
			/// <summary>
			/// 項目の値
			/// </summary>
			public string InnerValue
			{
				get { return innerValue; }
			}

			/// <summary>
			/// コンストラクタ
			/// </summary>
			/// <param name="_name">項目のパスも含めた名前</param>
			/// <param name="_childName">項目のパスを除いた名前</param>
			/// <param name="_value">項目の値</param>
			public NameValueItem(string _name, string _childName, string _value)
			{
				// Fields are assigned only here, so an item never changes after construction.
				name = _name;
				childName = _childName;
				innerValue = _value;
			}
		}
	}
}
