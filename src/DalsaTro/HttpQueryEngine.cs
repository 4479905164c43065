/*
 * Wraps a WebClient to talk to a remote translation service in two ways. Short text goes out
 * synchronously as a signed GET, and the JSON reply is flattened into strings. Documents are
 * uploaded as a multipart POST, then paged, exported, paid for, generated or polled through the
 * client's asynchronous download methods. The URL builders choose a debug or production base from
 * m_bDebug and append a common query suffix. Each async call tags its request with a DownloadType
 * and a string so the completion event can tell replies apart. One CookieContainer is shared by
 * the synchronous upload and, through the GetWebRequest override, by the HTTP requests the base
 * WebClient issues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace DalsaTro
{
    public class HttpQueryEngine : WebClient
	{
		public HttpQueryEngine()
		{
		}

		/// <summary>
		/// Hashes the trimmed UTF-8 bytes of the input and returns 32 uppercase hex characters, two
		/// per byte of the 16-byte digest.
		/// </summary>
		private string GetMD5(string strInput)
		{
            byte[] bytes = Encoding.UTF8.GetBytes(strInput.Trim());
			MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
			byte[] hash = md5CryptoServiceProvider.ComputeHash(bytes);
			md5CryptoServiceProvider.Clear();
			string result = "";
			for (int i = 0; i < hash.Length; i++)
			{
				// "X" drops a leading zero, so PadLeft restores it: byte 0x0A formats as "A" and
				// becomes "0A".
				result += hash[i].ToString("X").PadLeft(2, '0');
			}
			return result;
		}

		/// <summary>
		/// Performs a plain GET with no cookies and reads the whole body as UTF-8. A WebException
		/// is not caught here, so it reaches the caller of Translate or GetTranslateResult.
		/// </summary>
		private string HttpGet(string strUrl)
		{
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strUrl);
			httpWebRequest.Method = "GET";
			httpWebRequest.ContentType = "text/html;charset=UTF-8";
			Stream responseStream = ((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
			string text = streamReader.ReadToEnd();
			streamReader.Close();
			responseStream.Close();
			return text;
		}

		/// <summary>
		/// The headers dictionary must contain the exact key "Content-type", or the indexer throws.
		/// That entry is removed from the caller's dictionary, so the same dictionary cannot be
		/// passed in twice.
		/// </summary>
		private string HttpPost(string strUrl, byte[] data, CookieContainer cookie, Dictionary<string, string> headers)
		{
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strUrl);
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = headers["Content-type"];
			// HttpWebRequest requires Content-Type to be set through its property, so the entry is
			// taken out before the loop copies the remaining headers into Headers.
			headers.Remove("Content-type");
			httpWebRequest.ContentLength = data.Length;
			httpWebRequest.CookieContainer = cookie;
			// Pairs with the "Accept-Encoding: gzip" header the upload adds, so a compressed reply
			// is read as plain text.
			httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
			foreach (KeyValuePair<string, string> pair in headers)
			{
				httpWebRequest.Headers[pair.Key] = pair.Value;
			}
			Stream requestStream = httpWebRequest.GetRequestStream();
			requestStream.Write(data, 0, data.Length);
			requestStream.Close();
			HttpWebResponse httpWebResponse = null;
			try
			{
				// Only GetResponse is guarded. A failure while opening or writing the request
				// stream still throws to the caller.
				httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			}
			catch (WebException)
			{
				return "";
			}
			Stream responseStream = httpWebResponse.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
			string text = streamReader.ReadToEnd();
			streamReader.Close();
			responseStream.Close();
			return text;
		}

		/// <summary>
		/// Builds a 16-character multipart boundary by picking characters at random from the
		/// 64-character s_boundarySource. A new Random is created on each call.
		/// </summary>
		private string GetPostBoundary()
		{
            StringBuilder stringBuilder = new StringBuilder(s_boundaryLength);
            Random random = new Random();
            for (int i = 0; i < s_boundaryLength; i++)
			{
				int index = random.Next(0, s_boundarySource.Length);
				stringBuilder.Append(s_boundarySource[index]);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Attaches m_cookies to every HTTP request that WebClient's own upload and download
		/// methods create, so they share the session set up by GetCookie.
		/// </summary>
		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest webrequest = base.GetWebRequest(address);
			if (webrequest is HttpWebRequest)
			{
				(webrequest as HttpWebRequest).CookieContainer = this.m_cookies;
			}
			return webrequest;
		}

		/// <summary>
		/// Returns the server's reply text, or "" when the cookie request fails or the POST gets a
		/// WebException.
		/// </summary>
		public string UploadDocumentForTranslate(string strFileName, byte[] fileContent, string strSrcLang, string strDstLang, bool bParseAll)
		{
			string uploadUrl = this.GetUploadUrl(strFileName, strSrcLang, strDstLang, bParseAll);
			// m_cookies starts as a new container and only GetCookie sets it to null, after a
			// reply whose status is not OK. In that case a new cookie request is made here before
			// uploading.
			if (m_cookies == null)
			{
				GetCookie(uploadUrl);
				if (m_cookies == null)
				{
					return "";
				}
			}
			string postBoundary = GetPostBoundary();
			byte[] uploadData = GetUploadData(strFileName, fileContent, postBoundary);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The boundary in this header must be the same value used to frame the body in
            // GetUploadData.
            headers["Content-type"] = "multipart/form-data; boundary=" + postBoundary;
			headers["MIME-Version"] = "1.0";
			headers["Accept-Encoding"] = "gzip";
			return HttpPost(uploadUrl, uploadData, m_cookies, headers);
		}

		/// <summary>
		/// Sends the same multipart body through UploadDataAsync. The content type is added to the
		/// client's Headers so that the boundary matches the body.
		/// </summary>
		public void UploadDocumentForTranslateAsync(string strFileName, byte[] fileContent, string strSrcLang, string strDstLang, bool bParseAll)
		{
			string uploadUrl = this.GetUploadUrl(strFileName, strSrcLang, strDstLang, bParseAll);
			string postBoundary = GetPostBoundary();
			byte[] uploadData = GetUploadData(strFileName, fileContent, postBoundary);
            Headers.Add(HttpRequestHeader.ContentType, "multipart/form-data; boundary=" + postBoundary);
            UploadDataAsync(new Uri(uploadUrl), "POST", uploadData);
		}

		/// <summary>
		/// An empty key returns without a request; a null key throws on Length. The page index
		/// travels in the user token as a string.
		/// </summary>
		public void GetPageAsync(string strKey, int pageIdx)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			string address = string.Format(GetViewPageUrl(), strKey, pageIdx);
            // The Tuple is passed back as the UserState of the DownloadDataCompleted event.
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.GetPage, pageIdx.ToString()));
		}

		public void ExportDocumentAsync(string strKey, string strSavePath)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			string address = string.Format(GetExportUrl(), strKey);
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.GetDocument, strSavePath));
		}

		public void GetPayStatusAsync(string strKey)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			string address = string.Format(GetPayStatusUrl(), strKey);
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.GetPayStatus, ""));
		}

		public void GetPayQRCodeAsync(string strKey, string imei)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			// imei is appended as given, without URL encoding.
			string address = string.Format(GetPayUrl(), strKey) + "&imei=" + imei;
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.GetQRCode, ""));
		}

		public void GenerateDocumentAsync(string strKey)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			string address = string.Format(GetGenDocUrl(), strKey);
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.GenerateDocument, ""));
		}

		public void QueryProgressAsync(string strKey)
		{
			if (strKey.Length == 0)
			{
				return;
			}
			string address = string.Format(GetProgressUrl(), strKey);
            DownloadDataAsync(new Uri(address), new Tuple<DownloadType, string>(DownloadType.QueryProgress, ""));
		}

		/// <summary>
		/// Replaces m_cookies with a fresh container and fills it by sending an empty POST to the
		/// upload URL. It sets m_cookies to null only when the status is not OK.
		/// </summary>
		private void GetCookie(string strUrl)
		{
			this.m_cookies = new CookieContainer();
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strUrl);
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = "";
			httpWebRequest.ContentLength = 0L;
			httpWebRequest.CookieContainer = this.m_cookies;
			HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
			if (httpWebResponse.StatusCode != HttpStatusCode.OK)
			{
				this.m_cookies = null;
			}
		}

		/// <summary>
		/// Fills the upload template with from, to, the extension without its dot, the URL-encoded
		/// file name, and "True" or "False". For example, "report.docx" gives ".docx", which
		/// becomes "docx".
		/// </summary>
		private string GetUploadUrl(string strFileName, string strSrcLang, string strDstLang, bool bParseAll)
		{
			string extension = Path.GetExtension(strFileName);
			// Requires at least two characters after the dot. A name with no extension gives an
			// empty string and fails this assertion.
			Trace.Assert(extension.Length > 2);
			extension = extension.Substring(1);
			return string.Format(GetUploadUrl(), new object[]
			{
				strSrcLang,
				strDstLang,
				extension,
				HttpUtility.UrlEncode(strFileName),
				bParseAll.ToString()
			});
		}

		/// <summary>
		/// Lays out one multipart part: "--boundary", CRLF, the disposition and type lines, a blank
		/// line, the raw file bytes, then "\r\n--boundary--\r\n". With a 16-character boundary,
		/// that trailer is 24 bytes.
		/// </summary>
		private byte[] GetUploadData(string strFileName, byte[] fileContent, string strBound)
		{
            // The comparison is case-sensitive, so ".DOCX" and every other extension are sent as
            // application/msword.
            string contentType = (Path.GetExtension(strFileName) == ".docx") ? "application/vnd.openxmlformats-officedocument.wordprocessingml.document" : "application/msword";
			StringBuilder stringBuilder = new StringBuilder(256);
			stringBuilder.Append("--");
			stringBuilder.Append(strBound);
			stringBuilder.Append("\r\n");
			stringBuilder.Append("content-disposition: form-data; name=\"");
			stringBuilder.Append(s_docKey);
			stringBuilder.Append(string.Format("\"; filename=\"{0}\"", strFileName));
			stringBuilder.Append("\r\n");
			stringBuilder.Append("content-type: " + contentType);
			stringBuilder.Append("\r\n\r\n");
			StringBuilder stringBuilder2 = new StringBuilder(64);
			stringBuilder2.Append("\r\n");
			stringBuilder2.Append("--");
			stringBuilder2.Append(strBound);
			stringBuilder2.Append("--");
			stringBuilder2.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(stringBuilder.ToString());
            byte[] bytes2 = Encoding.UTF8.GetBytes(stringBuilder2.ToString());
			// Sized exactly to header, file and trailer, which are copied back to back at the
			// offsets that follow.
			byte[] array = new byte[bytes.Length + fileContent.Length + bytes2.Length];
			bytes.CopyTo(array, 0);
			fileContent.CopyTo(array, bytes.Length);
			bytes2.CopyTo(array, bytes.Length + fileContent.Length);
			return array;
		}

		private string GetUploadUrl()
		{
			// Placeholders {0} to {4} are filled by GetUploadUrl(string, string, string, bool).
			// The other builders use {0} for the key, and GetViewPageUrl also uses {1} for the
			// page.
			return (this.m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/upload?" + "from={0}&to={1}&type={2}&filename={3}&parseAll={4}" + s_strCommonUrlParam;
		}

		private string GetViewPageUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/viewpage?" + "doc={0}&page={1}" + s_strCommonUrlParam;
		}

		private string GetExportUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/download?" + "key={0}" + s_strCommonUrlParam;
		}

		private string GetPayStatusUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/paystatus/query?" + "key={0}" + s_strCommonUrlParam;
		}

		private string GetPayUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/pay?" + "key={0}" + s_strCommonUrlParam;
		}

		private string GetGenDocUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "doc/gendoc?" + "key={0}" + s_strCommonUrlParam;
		}

		private string GetProgressUrl()
		{
			return (m_bDebug ? s_strDocTransDebugBaseUrl : s_strDocTransBaseUrl) + "progress?" + "key={0}" + s_strCommonUrlParam;
		}

		/// <summary>
		/// Write-only switch that makes every URL builder use the debug base instead of the
		/// production base.
		/// </summary>
		public bool Debug
		{
			set
			{
				this.m_bDebug = value;
			}
		}

		/// <summary>
		/// Returns one inner list per group in translateResult, each holding that group's "tgt"
		/// strings in order.
		/// </summary>
		public List<List<string>> Translate(string strText, string srcLang, string dstLang)
		{
			string requestUrl = this.PrepareTranslateUrl(strText, srcLang, dstLang);
			string jsonResult = this.HttpGet(requestUrl);
            return this.TransResultFromJson(jsonResult);
		}

		/// <summary>
		/// Same request as Translate, but all "tgt" strings are concatenated into one string with
		/// no separators.
		/// </summary>
		public string GetTranslateResult(string strText, string srcLang, string dstLang)
		{
			string requestUrl = this.PrepareTranslateUrl(strText, srcLang, dstLang);
			string jsonResult = this.HttpGet(requestUrl);
            return this.StringResultFromJson(jsonResult);
		}

		private string PrepareTranslateUrl(string strText, string srcLang, string dstLang)
		{
            // Environment.TickCount in decimal serves as the salt and is hashed into the
            // signature.
            string salt = string.Format("{0}", Environment.TickCount);
			// The signature input is client, text, salt and private key in that order. The MD5 is
			// computed over the raw text, before URL encoding.
			string sign = s_strClient + strText + salt + s_strPrivKey;
			sign = GetMD5(sign);
			return string.Format(s_strGalsadexSTTranslationURL, new object[]
			{
				HttpUtility.UrlEncode("deskdict.word.plugin"),
				HttpUtility.UrlEncode(s_strClient),
				HttpUtility.UrlEncode(strText),
				HttpUtility.UrlEncode(srcLang),
				HttpUtility.UrlEncode(dstLang),
				HttpUtility.UrlEncode(salt),
				HttpUtility.UrlEncode(sign)
			});
		}

        private List<List<string>> TransResultFromJson(string jsonResult)
        {
            var translateResult = new List<List<string>>();

            // A reply beginning with "<?xml" yields an empty list instead of being parsed as JSON.
            if (jsonResult.StartsWith("<?xml")) return translateResult;

            JObject jTotal = JObject.Parse(jsonResult);

            // A numeric errorCode of 0 prints as "0". A reply without errorCode makes GetValue
            // return null, which throws here.
            if (jTotal.GetValue("errorCode").ToString() == "0")
            {
                JArray arr = JArray.Parse(jTotal.GetValue("translateResult").ToString());

                for (int i = 0; i < arr.Count; i++)
                {
                    var infoList = new List<string>();

                    // For
                    // {"errorCode":0,"translateResult":[[{"tgt":"A"},{"tgt":"B"}],[{"tgt":"C"}]]},
                    // this produces [["A","B"],["C"]]; StringResultFromJson produces "ABC".
                    var subArr = JArray.Parse(arr[i].ToString());

                    for (int j = 0; j < subArr.Count; j++)
                    {
                        JObject translateItem = JObject.Parse(subArr[j].ToString());
                        infoList.Add(translateItem["tgt"].ToString());
                    }

                    translateResult.Add(infoList);
                }
            }

            return translateResult;
        }

        private string StringResultFromJson(string jsonResult)
        {
            string result = "";

            if (jsonResult.StartsWith("<?xml")) return result;

            JObject jTotal = JObject.Parse(jsonResult);

            if (jTotal.GetValue("errorCode").ToString() == "0")
            {
                JArray arr = JArray.Parse(jTotal.GetValue("translateResult").ToString());

                for (int i = 0; i < arr.Count; i++)
                {
                    var subArr = JArray.Parse(arr[i].ToString());

                    for (int j = 0; j < subArr.Count; j++)
                    {
                        JObject translateItem = JObject.Parse(subArr[j].ToString());
                        result += translateItem["tgt"].ToString();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tags an asynchronous request so the completion handler knows how to treat the returned
        /// bytes and the string in the token.
        /// </summary>
        public enum DownloadType
		{
			GetPage,
			GetDocument,
			GetPayStatus,
			GetQRCode,
			UpdateResource,
			GenerateDocument,
			QueryProgress
		}

		/// <summary>
		/// Downloads the resource archive asynchronously. The target path under
		/// LocalApplicationData, specific to strAppVersion, travels in the user token, since this
		/// method writes nothing itself.
		/// </summary>
		public void UpdateWebFrontAsync(string strAppVersion)
		{
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			path = Path.Combine(new string[]
			{
				path,
				"Galsadex",
				"OfficeAddIns",
				strAppVersion,
				"resultui.zip"
			});
            DownloadDataAsync(new Uri(s_strWebResourceUpdateUrl), new Tuple<DownloadType, string>(DownloadType.UpdateResource, path));
		}

		/// <summary>
		/// Starts non-null, so the cookie request in UploadDocumentForTranslate runs only after
		/// GetCookie has set it to null.
		/// </summary>
		private CookieContainer m_cookies = new CookieContainer();

		private const string s_boundarySource = "-_1234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

		private const int s_boundaryLength = 16;

		/// <summary>
		/// Used in place of the production base when m_bDebug is true.
		/// </summary>
		private const string s_strDocTransDebugBaseUrl = "http://doctrans-debug.example:50001/";

		private const string s_strDocTransBaseUrl = "http://fanyi.prideto.com/doctrans/";

		/// <summary>
		/// Appended to every document-service URL, after each builder's own parameters.
		/// </summary>
		private const string s_strCommonUrlParam = "&keyfrom=pc.plugin.doctrans&client=PridetoWordPlugin";

		/// <summary>
		/// Form field name given to the file part of the multipart body.
		/// </summary>
		private const string s_docKey = "your_file";

		private bool m_bDebug;

        private static string s_strGalsadexSTTranslationURL = "http://fanyi.prideto.com/translate_a?keyfrom={0}&version=2.1&client={1}&i={2}&from={3}&to={4}&doctype=json&salt={5}&sign={6}";

        /// <summary>
        /// Appended last to the string hashed into the translation signature, and never sent in the
        /// URL itself.
        /// </summary>
        private static string s_strPrivKey = "YOUR_PRIVATE_KEY";

		private static string s_strClient = "deskdict";

		/// <summary>
		/// Fixed source for UpdateWebFrontAsync; it does not depend on m_bDebug.
		/// </summary>
		private const string s_strWebResourceUpdateUrl = "http://resources.example/update_res/OfficeAddIns/resultui.zip";
	}
}
