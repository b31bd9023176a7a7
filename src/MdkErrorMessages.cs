/*
 * Loads error message texts once, in the static constructor, from the embedded resource
 * "<namespace>.errormessage.ini" into a table keyed by message code. GetValue looks up a code and
 * fills in its replacement strings. Any exception while reading the resource is replaced by one
 * generic exception thrown from the type initializer.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// エラーメッセージの取得メソッドを持つクラス
	/// </summary>
	internal static class MdkErrorMessages
	{
		/// <summary>
		/// メッセージリソース名
		/// </summary>
		private const string ini_messages = "errormessage.ini";

		/// <summary>
		/// エラーメッセージテーブル
		/// </summary>
		private static Hashtable messageTable;

		/// <summary>
		/// 静的イニシャライザ
		/// </summary>
		static MdkErrorMessages()
		{
			messageTable = new Hashtable();
			Assembly asm = Assembly.GetExecutingAssembly();
			 // The manifest resource name is the class namespace, a dot, then the file name.
			 StringBuilder builder = new StringBuilder(typeof(MdkErrorMessages).Namespace).Append(".").Append(ini_messages);
			using (Stream stream = asm.GetManifestResourceStream(builder.ToString()))
			{
				try
				{
					if (Util.IsNull(stream))
					{
						throw new NullReferenceException();
					}
					using (StreamReader reader = new StreamReader(stream))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							line = line.Trim();
							// Comment lines (";" or "#"), section headers ("[") and blank lines
							// carry no entries.
							if (line.StartsWith(";")
							|| line.StartsWith("[")
							|| line.StartsWith("#")
							|| line.Length < 1)
							{
								continue;
							}
							// The line is split on every '=', and only the first two pieces are
							// kept. A line without '=', or a duplicate code in Hashtable.Add,
							// throws and reaches the catch below.
							string[] array = line.Split('=');
							messageTable.Add(array[0].Trim(), array[1].Trim());
						}
					}
				}
				catch
				{
					throw new Exception("errormessage.ini file does not exist");
				}
			}
		}

		/// <summary>
		/// エラーメッセージの取得
		/// </summary>
		/// <param name="messageCode">メッセージコード</param>
		/// <param name="replceStr">エラーに表示する特殊置換文字</param>
		/// <returns>エラーメッセージ</returns>
		public static string GetValue(string messageCode, string[] replceStr){
			// An unknown code gives null, which is returned without replacement.
			String value = (String)messageTable[messageCode];
			if (!Util.IsNull(value))
			{
				value = Util.Replace(value, replceStr);
			}
			return value;
		}
	}
}
