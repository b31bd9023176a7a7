/*
 * Static string helpers shared by the library. They cover escaping, null-or-empty checks, filling
 * numbered placeholders, numeric checks, a UTC timestamp, a Base64 variant with substituted
 * characters, newline removal and regex matching.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace jp.norvazo.tercerog.mdk
{
	public static class Util
	{
	  /// <summary>
	  /// Escapes with a backslash, so the text a"b&amp;c becomes a\"b\&amp;c.
	  /// </summary>
	  public static String ValueScape(String value){
	    value = value.Replace(Constants.DQUOTE_CHAR, Constants.DQUOTE_CHAR_ESCAPE);
	    value = value.Replace(Constants.PARAM_UNITE_CHAR, Constants.PARAM_UNITE_CHAR_ESCAPE);
	    return value;
	  }
	
	  /**
	   * 引数がnullか空であるかのBoolを返す
	   */
	  public static Boolean IsNull(Object obj){
	    // Only null and the empty string return true; whitespace-only strings count as present.
	    if(obj == null){
	      return true;
	    }else if((obj is String) && ((String) obj).Length == 0){
	      return true;
	    }
	    return false;
	  }
	
	  public static String Replace(String message, String[] replceStr){
	    if(replceStr == null || replceStr.Length == 0){
	      return message;
	    }
	    // replceStr[index] = "{" + index + "}"となるようにreplceする
	    for(int index = 0; index < replceStr.Length; index++){
	      message = message.Replace("{" + index + "}", replceStr[index]);
	    }
	    return message;
	  }
	
	  /**
	   * 数値判定を行う(文字列リテラル)
	   * @param stTarget 数値判定を行う文字列
	   * @return 数値判定結果
	   */
	  public static bool IsNumeric( string stTarget ) {
		  double result;
		  // NumberStyles.Any with a null provider uses the current culture. It also accepts
		  // currency symbols, group separators and parentheses.
		  return double.TryParse(stTarget, System.Globalization.NumberStyles.Any, null, out result);
	  }
	
	  /**
	   * 数値判定を行う(objectに変換して文字列扱いする)
	   * @param oTarget 数値判定を行うobject
	   * @return 数値判定結果
	   */
	  public static bool IsNumeric( Object oTarget ) {
		  // oTarget must not be null, since ToString is called on it.
		  return IsNumeric( oTarget.ToString() );
	  }
	  
	  /*
	    * 現在日時を取得する（UTC)
	    * @return 現在日時(DateUtil.MSEC_LENGTH項目)
	    */
	  public static String GetSysDate() {
	      return DateTime.UtcNow.ToString(Constants.REQUEST_DATE_FORMAT);
	  }
	  
	  public static String ToBase64(String original)
	  {
	    // Replaces / with -, + with _ and = with *. FromBase64 reverses exactly this mapping.
	    return Convert.ToBase64String(Encoding.GetEncoding("UTF-8").GetBytes(original))
	    		.Replace("/", "-")
	    		.Replace("+", "_")
	    		.Replace("=", "*");
	  }

	  public static String ToBase64(byte[] original)
	  {
	    return Convert.ToBase64String(original)
	    		.Replace("/", "-")
	    		.Replace("+", "_")
	    		.Replace("=", "*");
	  }

	  public static Byte[] FromBase64(string original)
	  {
	  	original = original.Replace("*", "=");
	  	original = original.Replace("_", "+");
	  	original = original.Replace("-", "/");
	    return Convert.FromBase64String(original);
	  }

	  public static String DeleteReturn(String original){
		  	// Removes CRLF and LF but leaves a lone CR.
		  	return original
		  		.Replace("\r\n", "")
		  		.Replace("\n", "");
	  }

		public static Boolean checkHostFormat(String value,Regex pattern){
			return isURL(value,pattern);
		}

		/// <summary>
		/// IsMatch succeeds on a match anywhere in the text unless the pattern itself is anchored.
		/// </summary>
		public static Boolean isURL(String url,Regex pattern){
			return pattern.IsMatch(url);
		}

	}
}
