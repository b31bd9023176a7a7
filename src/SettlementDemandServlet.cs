/*
 * Sends one HTTP/1.0 request over a raw TCP connection and keeps the reply for later reading.
 * Execute can tunnel through a proxy with CONNECT, wraps the socket in TLS when the URI scheme is
 * https, and writes either a GET or a form-encoded POST. It then reads until the server closes the
 * stream. The reply is split at the first blank line into header and body, and these plus the
 * status code are stored in instance fields. The three getters return those fields and give null
 * until Execute has completed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using System.Web;

namespace jp.norvazo.tercerog.mdk
{
	public class SettlementDemandServlet
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(SettlementDemandServlet));
		/// <summary>
		/// Matches the first run of three consecutive digits anywhere in the text. In a status line
		/// such as HTTP/1.1 200 OK that run is 200, because 1.1 contains a dot.
		/// </summary>
		private static readonly Regex ResultCodeRegex = new Regex("[0-9]{3}");

		public const int SEND_GET = 1;
		public const int SEND_POST = 2;

		private string resultHeader;

		private string resultBody;

		private string resultCode;

		/// <summary>
		/// send selects GET when it equals SEND_GET and POST for any other value. jsonValues is
		/// URL-encoded and is only sent as the POST body.
		/// </summary>
		public void Execute(int send, Uri uri, string jsonValues)
		{

			string host = uri.Host;				//接続ホスト
			int    port = uri.Port;				//接続ポート
			string param = HttpUtility.UrlEncode(jsonValues);	//通信パラメータ
			string path  = uri.PathAndQuery;			//アクセスパス
			string reqPath = uri.LocalPath;

			string userAgent = MerchantContext.Config.GetUserAgent(); //ユーザエージェント

			/*-------------- プロキシ情報の取得 --------------*/
			string proxyUrl = MerchantContext.Config.GetValue(MerchantConfig.PROXY_SERVER_URL);
			string proxyUser = MerchantContext.Config.GetValue(MerchantConfig.PROXY_USERNAME);
			string proxyPass = MerchantContext.Config.GetValue(MerchantConfig.PROXY_PASSWORD);
			/*------------------------------------------*/

			//読み込みタイムアウト値(秒）をミリ秒にして取得する。
			int readTimeOut = int.Parse(MerchantContext.Config.GetValue(MerchantConfig.READ_TIMEOUT)) * 1000;

			TcpClient client;
			NetworkStream networkStream;
			Stream stream;

			//プロキシ URLが設定されている
			if (!Util.IsNull(proxyUrl)) {
				Uri proxyUri = new Uri(proxyUrl);
				string proxyHost = proxyUri.Host;
				int proxyPort = proxyUri.Port;

				//プロキシサーバに対してTCPコネクションを張る。
				try {
					client = new MdkTcpClient().Create(proxyHost, proxyPort, MerchantContext.Config.GetValue(MerchantConfig.CONNECTION_TIMEOUT));
				} catch (Exception e) {
					throw new MdkLocalException(e, "MF01", new string[]{e.Message});
				}

				// トンネリングリクエストヘッダを作成する
				StringBuilder tunneling = new StringBuilder();
				tunneling.
					Append("CONNECT ").
					Append(host).
					Append(":").
					Append(port).
					Append(" HTTP/1.0\r\n").
					Append("Host: ").
					Append(host).
					Append(":").
					Append(port).
					Append("\r\n").
					Append("User-Agent: ").
					Append(userAgent).
					Append("\r\n");
				//Basic認証が必要
				if (!Util.IsNull(proxyUser) && !Util.IsNull(proxyPass)) {
					tunneling.
					Append("Proxy-Authorization: basic ").
					Append(Convert.ToBase64String(Encoding.ASCII.GetBytes(proxyUser + ":" + proxyPass))).
					Append("\r\n");
				}
				tunneling.
					Append("\r\n");

				byte[] tunReq = Encoding.ASCII.GetBytes(tunneling.ToString());

				networkStream = client.GetStream();
				networkStream.WriteTimeout = readTimeOut;
				networkStream.ReadTimeout = readTimeOut;
				networkStream.Write(tunReq, 0, tunReq.Length);
				networkStream.Flush();

				//	本来ならばレスポンスデータのContent-lengthを確認して取得するべきだがそこまではしない。
				byte[] conResData = new byte[client.ReceiveBufferSize];
				StringBuilder conResBatch = new StringBuilder();
				int conResDataLen;
				
				// Reads at least once, then keeps reading only while bytes are already buffered.
				// Only proxy data that has arrived by then is collected.
				do {
					conResDataLen = networkStream.Read(conResData, 0, client.ReceiveBufferSize);
					conResBatch.Append(Encoding.UTF8.GetString(conResData, 0, conResDataLen));
				}while ( networkStream.DataAvailable );
					
				string conResult = ChoiceResultCode(conResBatch.ToString());

				// プロキシサーバへの接続結果が200でなかった場合、一連の処理を終える
				if (!"200".Equals(conResult)) {
					if (!Util.IsNull(networkStream)) {
						networkStream.Close();
					}
					if (!Util.IsNull(client)) {
						client.Close();
					}
					throw new MdkLocalException("MF01", new string[]{conResult});
				}
				// {プロキシ URLが設定 (トンネリング処理)} END
			}else{	// {プロキシ URLが未設定}
				client = new MdkTcpClient().Create(host,port,MerchantContext.Config.GetValue(MerchantConfig.CONNECTION_TIMEOUT));
				networkStream=client.GetStream();
			}
			stream = null;
			//アクセスするプロトコルがhttpsの場合
			if(uri.Scheme  == "https"){
			  try {
					SslStream sslStream = new SslStream(networkStream,false);

					sslStream.ReadTimeout = readTimeOut;
					sslStream.WriteTimeout = readTimeOut;

					if(MerchantContext.Config.IsClientSSL())
					  {
					    //アクセスポイントに証明書を渡してハンドシェイクを行う
					    X509Certificate clientCert = new X509Certificate2(MerchantContext.Config.GetValue(MerchantConfig.CLIENT_CERT_FILE),MerchantContext.Config.GetValue(MerchantConfig.CLIENT_CERT_PASSWORD));
					    X509CertificateCollection certs = new X509CertificateCollection(){clientCert};
					    sslStream.AuthenticateAsClient(host, certs, SslProtocols.Tls11 | SslProtocols.Tls12, false);
					  }else{
					  	sslStream.AuthenticateAsClient(host, null, SslProtocols.Tls11 | SslProtocols.Tls12, false);
					  }
						stream=sslStream;
			   	}
			    catch (Exception e)
					{
						if (!Util.IsNull(networkStream))
						{
							 networkStream.Close();
						}
						if (!Util.IsNull(stream))
						{
							 stream.Close();
						}
						if (!Util.IsNull(client))
						{
							 client.Close();
						}
						throw new MdkLocalException(e, "MB03", null);
					}
			} else {
				stream=networkStream;
			}
			stream.ReadTimeout = readTimeOut;
			stream.WriteTimeout = readTimeOut;

			//send メソッドによってリクエストデータを作る
			StringBuilder request = new StringBuilder();
			if(send == SEND_GET) {
				request.
					Append("GET ").
					Append(path).
					Append(" HTTP/1.0\r\n").
					Append("User-Agent: ").
					Append(userAgent).
					Append("\r\n").
					Append("Host: ").
					Append(host).
					Append("\r\n\r\n");

				byte[] reqData = Encoding.UTF8.GetBytes(request.ToString());

				stream.Write(reqData,0,reqData.Length);

			}else{
				// POST uses LocalPath, which drops any query string, while GET uses PathAndQuery.
				// Content-length is the character count of the URL-encoded parameter. UrlEncode
				// output is ASCII, so that equals its byte count.
				request.
					Append("POST ").
					Append(reqPath).
					Append(" HTTP/1.0\r\n").
					Append("User-Agent: ").
					Append(userAgent).
					Append("\r\n").
					Append("Content-type: application/x-www-form-urlencoded\r\n").
					Append("Content-length: ").
					Append(param.Length).
					Append("\r\n").
					Append("Host: ").
					Append(host).
					Append("\r\n\r\n");

				byte[] reqData = Encoding.UTF8.GetBytes(request.ToString());
				byte[] reqParam = Encoding.UTF8.GetBytes(param);

				stream.Write(reqData, 0, reqData.Length);
				stream.Write(reqParam, 0, reqParam.Length);
			}

			stream.Flush();

			StringBuilder batch = new StringBuilder();
			// Chunks are collected as bytes and decoded once at the end, so a UTF-8 character
			// split across two reads is not corrupted. The loop ends when Read returns 0, which
			// under HTTP/1.0 means the server closed the connection.
			using(MemoryStream mStream = new MemoryStream()) {
				byte[] resData = new byte[1500];

				while(stream.CanRead) {
					int resDataLen = stream.Read(resData, 0, resData.Length);
					if(resDataLen == 0){
						break;
					}
					mStream.Write(resData, 0, resDataLen);
				}

				batch.Append(Encoding.UTF8.GetChars(mStream.ToArray()));
			}

			stream.Close();
			client.Close();
			networkStream.Close();

			string resBatch = batch.ToString();
			// If the reply has no blank line, IndexOf returns -1 and Substring throws
			// ArgumentOutOfRangeException. The status code is taken from the header only, so
			// digits in the body cannot be picked up.
			int splitter = resBatch.IndexOf("\r\n\r\n", StringComparison.Ordinal);

			resultHeader = resBatch.Substring(0, splitter);
			resultCode=ChoiceResultCode(resultHeader);
			resultBody = resBatch.Substring(splitter + ("\r\n\r\n".Length));
		}

		/// <summary>
		/// Returns null when the text holds no three-digit run.
		/// </summary>
		private string ChoiceResultCode(string headerStr)
		{
			//正規表現クラスを利用して、resultHeaderからresultCodeを取り出す
			Match match = ResultCodeRegex.Match(headerStr);
			string rsCode = null;
			
			if(match.Success){
				rsCode = match.Value;
			}
			return rsCode;
		}

		public string GetResultHeader()
		{
			return this.resultHeader;
		}

		public string GetResultBody()
		{
			return this.resultBody;
		}

		public string GetResultCode()
		{
			return this.resultCode;
		}
	}
}
