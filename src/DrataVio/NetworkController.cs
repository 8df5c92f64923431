/*
 * Sends form-encoded HTTP POST requests to the server and returns each response body as a string,
 * or null when no body was read. Every request is built by setRequestParameter (timeout, HTTP/1.0,
 * POST, a JSESSIONID cookie holding Constants.SESSION_ID) and then setHeaderParameters (version,
 * user id, environment). executeValidateAPI makes one attempt with credential headers, and a
 * JSESSIONID it receives becomes Constants.SESSION_ID, which later requests send. executeAPI and
 * executeAPIWithBody try up to twice and share static flags in Constants, so the session-expired
 * and unable-to-connect boxes show once until a successful call clears them.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DrataVio
{
	public class NetworkController
	{
		/// <summary>
		/// Makes a single attempt with no retry; any exception is logged and null is returned,
		/// while a response that did not throw returns its body whatever its status.
		/// </summary>
		public string executeValidateAPI(string url, string username, string password)
		{
			Logger.Log("Executing ValidateAPI -"+url);
			string responsestring = null;

			try
			{

				
				HttpWebRequest subscribeRequest = (HttpWebRequest)WebRequest.Create(url);
				setRequestParameter(subscribeRequest);
				// Headers is the request's own collection, so entries added here and below go out
				// with the request.
				WebHeaderCollection headerCollection = subscribeRequest.Headers;
				setHeaderParameters(headerCollection);
				//for validate API we need username and password  in header
				headerCollection.Add("USER_NAME",username);
				headerCollection.Add("PASSWORD",password);
				// A zero length means the POST has no body; the request stream is never opened
				// before GetResponse.
				subscribeRequest.ContentLength = 0;
				string strCookiedomain = RTDProperties.getInstance().get("domain");

				if (Constants.isProxyEnabled)
				{
					WebProxy webProxy = getProxy();

					subscribeRequest.Proxy = webProxy;

					// Besides this request, this also sets the process-wide default proxy used by
					// later WebRequests that set no Proxy of their own.
					WebRequest.DefaultWebProxy = webProxy;

				}


				// HttpWebRequest throws a WebException for error statuses such as 401 or 503, so
				// the non-200 log below only sees statuses that do not throw.
				HttpWebResponse subscribeResponse = (HttpWebResponse)subscribeRequest.GetResponse();
				

				CookieCollection coll = subscribeResponse.Cookies;
				if (coll != null && coll.Count > 0)
				{
					for (int i = 0; i < coll.Count; i++)
					{
						if (coll[i].Name.Equals("JSESSIONID"))
						{
							Cookie cookie = coll[i];
							// Properties loads any existing pairs from this file first, so saving
							// keeps its other non-blank keys; Save drops keys whose value is
							// blank.
							string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sun\Java\Deployment\peltavel.xml";
							Properties prop = new Properties(path);
							if(cookie.Value != null)
							{
								// setRequestParameter reads this value for every later request, so
								// the new session carries over to executeAPI calls.
								Constants.SESSION_ID = cookie.Value;
								Logger.Log("Session ID is Set in Peltavel.xml");
								Logger.Log("response cookies value  is received");
								prop.set("SESSION_ID", cookie.Value);
								prop.Save();
							}
							else
							{
								Logger.Log("Session ID is null");
							}
							// Only the first JSESSIONID cookie is used; the scan stops here even
							// when its value was null.
							break;
						}
					}
				}

				Stream stream = subscribeResponse.GetResponseStream();
				StreamReader reader = new StreamReader(stream);
				responsestring = reader.ReadToEnd();
				reader.Close();

				int responseCode = (int)subscribeResponse.StatusCode;
				if (responseCode != 200)
				{
					Logger.Log("Got Status code from URL :" + url + "  and status code : " + responseCode);
				}

				subscribeResponse.Close();
			}
		
			catch (Exception e)
			{
				Logger.Log("Exception in executing url ValidateAPI - " + url + " " + e.Message+ e.StackTrace);
			}

			return responsestring;
		}
	
		/// <summary>
		/// Returns the body on success and null otherwise. The loop stops after a success, after a
		/// 401-style failure, which sets status without a body, or after two failed attempts.
		/// </summary>
		public string executeAPI(string url)
		{
			Logger.Log("Executing API -"+url);
			string responsestring = null;
			// status means "stop retrying", not "succeeded"; the unauthorised branch sets it too.
			bool status = false;
			int maxRetry = 0;
			// Each failed attempt adds 1, so a timeout or connect failure is tried twice.
			while(!status && (maxRetry<2))
			{
			try
			{

				
				HttpWebRequest subscribeRequest = (HttpWebRequest)WebRequest.Create(url);
				if (Constants.isProxyEnabled)
				{
					WebProxy webProxy = getProxy();

					subscribeRequest.Proxy = webProxy;
				}

				setRequestParameter(subscribeRequest);
				WebHeaderCollection headerCollection = subscribeRequest.Headers;
				setHeaderParameters(headerCollection);
				subscribeRequest.ContentLength = 0;

				HttpWebResponse subscribeResponse = (HttpWebResponse)subscribeRequest.GetResponse();
				Stream stream = subscribeResponse.GetResponseStream();
				StreamReader reader = new StreamReader(stream);
				responsestring = reader.ReadToEnd();
				reader.Close();
				int responseCode = (int)subscribeResponse.StatusCode;
				if (responseCode != 200)
				{
					
					Logger.Log("Got Status code from URL :" + url + "  and status code : " + responseCode);
				}

				subscribeResponse.Close();
					// Clearing both flags after a success lets the next failure show its box
					// again.
					status = true;
					Constants.unableToConnectFlag = false;
					Constants.sessionExpiredFlag = false;
				
			}
			catch (WebException e1)
			{
				// Only a timeout sets this, and it keeps the unable-to-connect box hidden; every
				// other failure, including unrecognised messages, leaves it false.
				bool netConnected = false;
				if (e1.Status == WebExceptionStatus.Timeout)
				{
					Logger.Log("Execute API "+Constants.API_TIMED_OUT +url);
					netConnected = true;
				}

				// The failure is classified by comparing the exception's message text with fixed
				// strings in Constants.
				if (e1.Message == Constants.SERVER_RESPONSE_UNAUTHORISED)
				{
					Logger.Log(e1.Message);
					Controller.updateConnectionStatus("FALSE");	
					// MessageBox.Show blocks this thread until the user dismisses it, and the flag
					// limits this to one box until a call succeeds.
					if (!Constants.sessionExpiredFlag)
					{
						Constants.sessionExpiredFlag = true;
						MessageBox.Show(Constants.SESSION_EXPIRED_PLEASE_RELOGIN + url);					
					}
					netConnected = false;
					// The counter below still advances. Example: a first attempt fails as
					// unavailable (maxRetry 1), then a second fails as unauthorised (maxRetry 2,
					// netConnected false), so both boxes can show in the same call.
					status = true;
				}
				else if (e1.Message == Constants.UNABLE_TO_CONNECT_TO_SERVER)
				{
					Logger.Log(e1.Message);
					Controller.updateConnectionStatus("FALSE");
					// Pauses half a second before the next attempt.
					Thread.Sleep(500);
					netConnected = false;
				}
				else if (e1.Message == Constants.SERVER_RESPONSE_UNAVAILABLE)
				{
					Logger.Log(e1.Message);	
					Thread.Sleep(500);
					netConnected = false;
				}
				// The prompt appears after the second failed attempt.
				maxRetry ++;
				// Example: two timeouts give maxRetry 1, then 2, with netConnected true, so only
				// the log line runs and null is returned.
				if (maxRetry == 2)
				{
					Logger.Log("Time out for URL " + url);
					if (!netConnected)
					{
						if (!Constants.unableToConnectFlag)
						{
							Constants.unableToConnectFlag = true;
							MessageBox.Show(Constants.UNABLE_TO_CONNECT_PLEASE_RELOGIN);
						}
					}
				}

				Logger.Log("web exception in execute API " + e1.StackTrace + "    " + e1.Message + e1.Status);
			}
			catch (Exception e)
			{
				Logger.Log("Exception in executing url - " + url + " " + e.Message+ e.StackTrace);
				// Exceptions other than WebException count as a failed attempt, with no pause,
				// status update or box.
				maxRetry ++;
			}
			}
			return responsestring;
		}

		/// <summary>
		/// Uses the same two-attempt loop and flag handling as executeAPI, but sends map as the
		/// POST body.
		/// </summary>
		public string executeAPIWithBody(string url, string map)
		{
			Logger.Log("Executing API with body-" + url);
			string responsestring = null;
			bool status = false;
			int maxRetry = 0;
			while(!status && (maxRetry < 2))
			{
				try
				{
					HttpWebRequest subscribeRequest = (HttpWebRequest)WebRequest.Create(url);
					if (Constants.isProxyEnabled)
					{
						WebProxy webProxy = getProxy();

						subscribeRequest.Proxy = webProxy;
					}

					setRequestParameter(subscribeRequest);
					WebHeaderCollection headerCollection = subscribeRequest.Headers;
					setHeaderParameters(headerCollection);

					
					// ASCIIEncoding turns characters outside ASCII into '?', so map must already
					// be ASCII text such as form-encoded pairs.
					System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
					byte[] req = encoding.GetBytes(map);
					// ContentLength must equal the byte count and be set before GetRequestStream
					// is called.
					subscribeRequest.ContentLength = req.Length;

					Stream reqStream = subscribeRequest.GetRequestStream();
					reqStream.Write(req, 0, req.Length);
					reqStream.Flush();
					// The request stream is closed before GetResponse so the body is complete when
					// the response is requested.
					reqStream.Close();

					HttpWebResponse subscribeResponse = (HttpWebResponse)subscribeRequest.GetResponse();
					Stream stream = subscribeResponse.GetResponseStream();
					StreamReader reader = new StreamReader(stream);
					responsestring = reader.ReadToEnd();
					reader.Close();
					int responseCode = (int)subscribeResponse.StatusCode;
					if (responseCode != 200)
					{
						Logger.Log("Got Status code from URL :" + url + "  and status code : " + responseCode);
					}
					subscribeResponse.Close();
					status = true;
					Constants.unableToConnectFlag = false;
					Constants.sessionExpiredFlag = false;
					
				}
				catch (WebException e1)
				{
					bool netConnected = false;
					if (e1.Status == WebExceptionStatus.Timeout)
					{
						Logger.Log(Constants.API_TIMED_OUT);
						netConnected = true;
					}

					if (e1.Message == Constants.SERVER_RESPONSE_UNAUTHORISED)
					{
						Logger.Log(e1.Message);
						Controller.updateConnectionStatus("FALSE");
						if (!Constants.sessionExpiredFlag)
						{
							Constants.sessionExpiredFlag = true;
							MessageBox.Show(Constants.SESSION_EXPIRED_PLEASE_RELOGIN);
						}
						netConnected = false;
						status = true;
					}
					else if (e1.Message == Constants.UNABLE_TO_CONNECT_TO_SERVER)
					{
						Logger.Log(e1.Message);
						Controller.updateConnectionStatus("FALSE");
						Thread.Sleep(500);
						netConnected = false;
					}
					else if (e1.Message == Constants.SERVER_RESPONSE_UNAVAILABLE)
					{
						Logger.Log(e1.Message);
						Thread.Sleep(500);
						netConnected = false;
					}
					maxRetry ++;
					if (maxRetry == 2)
					{
						Logger.Log("Time out for URL " + url);

						if (!netConnected)
						{
							if (!Constants.unableToConnectFlag)
							{
								Constants.unableToConnectFlag = true;
								MessageBox.Show(Constants.UNABLE_TO_CONNECT_PLEASE_RELOGIN);
							}
						}
					}
					Logger.Log("web exception in execute API with body " + e1.StackTrace + "    " + e1.Message + e1.Status);
				}
				catch (Exception e)
				{
					Logger.Log("Exception in executing url - " + url + " " + e.Message+ e.StackTrace);
					maxRetry ++;
				}
			}

			return responsestring;
		}


		private WebProxy getProxy()
		{
			WebProxy webProxy = new WebProxy();
			string ip = RTDProperties.getInstance().get(Constants.PROXY_IP_KEY);
			string port = RTDProperties.getInstance().get(Constants.PROXY_PORT_KEY);
			string proxyLocation = ip + ":" + port;
			Uri proxyURL = new Uri("http://" + proxyLocation + "/");
			webProxy.Address = proxyURL;
			if (Constants.isProxyLoginEnabled)
			{
				// Proxy credentials come from Constants, not from the configuration file.
				webProxy.Credentials = new NetworkCredential(Constants.PROXY_USERNAME, Constants.PROXY_PASSWORD);							
			}

			Logger.Log("proxy address is : "+webProxy.Address);
			return webProxy;
		}


		/// <summary>
		/// Each request gets a fresh CookieContainer, so the only cookie sent is JSESSIONID for the
		/// configured domain. If the domain key is absent, new Uri throws and the caller logs it.
		/// </summary>
		private void setRequestParameter(HttpWebRequest subscribeRequest)
		{
			string strCookiedomain = RTDProperties.getInstance().get("domain");

			subscribeRequest.Timeout = Constants.TIMEOUT;
			subscribeRequest.ProtocolVersion = HttpVersion.Version10;
			subscribeRequest.Method = "POST";

			subscribeRequest.CookieContainer = new CookieContainer();
			subscribeRequest.CookieContainer.Add(new Uri(strCookiedomain),
				new Cookie("JSESSIONID", Constants.SESSION_ID));

			subscribeRequest.ContentType = "application/x-www-form-urlencoded";
		}

		private void setHeaderParameters(WebHeaderCollection headerCollection)
		{
			headerCollection.Add("VERSION",Constants.VERSION_ID);							
			// The user id is sent as text on every request, next to the fixed environment value.
			headerCollection.Add("USERID",UserConfigurationBean.getInstance().UserID.ToString() ?? "");
			headerCollection.Add("ENVIRONMENT","RTD");
		}

	}
}
