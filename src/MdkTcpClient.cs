/*
 * Opens a TCP connection that gives up after a timeout. Create starts BeginConnect and blocks on
 * the event. The callback records success or the exception in instance fields and then signals the
 * event. Create resets these fields at each call and then either returns the client, rethrows the
 * stored exception, or closes the client and throws MF03.
 */
using System.Net.Sockets;
using System;
using System.Threading;

namespace jp.norvazo.tercerog.mdk
{
	/// <summary>
	/// 接続先のIP間向け、ポート番号、タイムアウト秒数管理クラス
	/// </summary>
	public class MdkTcpClient
	{

		/// <summary>
		/// イベント制御オブジェクト
		/// </summary>
		private ManualResetEvent timeoutObject = new ManualResetEvent(false);
		/// <summary>
		/// 接続確認フラグ
		/// </summary>
		private bool isConnectionSuccessful;

		/// <summary>
		/// ソケット通信時に発生した例外を格納する変数
		/// </summary>
		private Exception socketException;

		/// <summary>
		/// TCP接続の確立
		/// </summary>
		/// <param name="gwHost">接続先IPアドレス</param>
		/// <param name="gwPort">接続先ポート番号</param>
		/// <param name="timeoutSec">インタフェース設定値_タイムアウト秒数</param>
		/// <returns>接続先サービスの設定情報を管理するクラス</returns>
		public TcpClient Create(string gwHost, int gwPort, string timeoutSec){
			// Seconds are converted to milliseconds, so "30" becomes 30000. int.Parse throws on
			// text that is not a number.
			int timeout = int.Parse(timeoutSec) * 1000;
			// Without the reset, a signal left from an earlier call would end this wait at once.
			timeoutObject.Reset();
			socketException = null;
			TcpClient result = new TcpClient();
			result.BeginConnect(gwHost, gwPort, new AsyncCallback(CallBackMethod), result);
			// WaitOne returns false when the time runs out before the callback signals.
			if (timeoutObject.WaitOne(timeout, false))
			{
				if (isConnectionSuccessful)
				{
					return result;
				}
				else
				{
					// This is the exception the callback caught from EndConnect.
					throw socketException;
				}
			}
			else
			{
				result.Close();
				throw new MdkLocalException("MF03", null);
			}
		}

		/// <summary>
		/// 非同期接続中のコールバック実行メソッド
		/// </summary>
		/// <param name="asyncresult">非同期接続ステータスを管理クラス</param>
		private void CallBackMethod(IAsyncResult asyncresult)
		{
			try
			{
				isConnectionSuccessful = false;
				TcpClient tcpclient = asyncresult.AsyncState as TcpClient;
				if (tcpclient.Client != null)
				{
					tcpclient.EndConnect(asyncresult);
					isConnectionSuccessful = true;
				}
			}
			catch (Exception ex)
			{
				isConnectionSuccessful = false;
				socketException = ex;
			}
			finally
			{
				// The signal is sent in finally so Create wakes on failure as well as on success.
				timeoutObject.Set();
			}
		}
	}
}
