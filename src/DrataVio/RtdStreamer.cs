/*
 * Keeps a streaming HTTP GET open on a background thread, decompresses it through LZWInputStream,
 * and turns its data into two-element [field@key, value] arrays on a queue that another part of
 * the program reads. init stores the URL, type and id and starts the reader thread. The thread
 * connects and, when URL or id are missing, asks the validate API for them. It then splits bytes
 * into frames at each '?' byte, frames into messages at Constants.TERMINATOR, and messages into
 * field tuples. Connection failures clear the URL and id so the next connect fetches new ones. A
 * reader exception other than an abort starts a replacement thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using DrataVio.Streams;

namespace DrataVio
{
	public class RtdStreamer
	{

		/// <summary>
		/// Timeout in milliseconds for the streaming request's GetResponse: 20 × 1000 = 20 seconds.
		/// </summary>
		private const int SOCKET_CONNECT_TIMEOUT = 20 * 1000;
		private const int STREAM_BUFFER_SIZE = 10000;

		//lesson learned ... always give timed timestamps in filetime format in csharp to java world.

		private long lastUpdateTime;
		/// <summary>
		/// The reader thread currently in use; a restart after an exception replaces it, and
		/// disconnect aborts whichever thread is stored here.
		/// </summary>
		Thread messageReader;

		private string streamerType = null;

		private string streamerURL = null;
		private string streamerId = null;
		
		/// <summary>
		/// Receives the string[2] pairs built in parseStreamerMessage.
		/// </summary>
		Queue dataHandlerQueue = null;
		
		private bool isRunning = false;
		
		/// <summary>
		/// Controls the read loop; it is set true only after a stream was opened, while isRunning
		/// only reports status through IsRunning.
		/// </summary>
		private bool doRun = false;
		private BufferedStream bufferedStream = null; 
		private LZWInputStream lzwStream = null;

		string[] streamerDelimiter = { Constants.TUPLE_SEP };
		string[] pattern = {Constants.TERMINATOR};

		public RtdStreamer(Queue dataQueue)
		{
			dataHandlerQueue = dataQueue;
		}

		public bool IsRunning
		{
			get
			{
				return isRunning;
			}
			set
			{
				isRunning = value;
			}
		}

		/// <summary>
		/// Each call starts one more reader thread; the thread does the connecting, so init returns
		/// at once.
		/// </summary>
		public void init(string streamingURL, string type, string id)
		{
            try
            {
                streamerURL = streamingURL;
                streamerType = type;
                streamerId = id;

                messageReader = new Thread(new ThreadStart(readStreamerMessage));
                messageReader.Start();
            }
            catch (Exception exception)
            {
                Logger.Log(exception.Message + exception.StackTrace);
            }
		}

		/// <summary>
		/// If the user is not logged in, connect returns with doRun false, so a reader that called
		/// it leaves its loop and ends.
		/// </summary>
		private void connect()
		{
			// A failed connection starts again here, not in a new call, so a long outage does not
			// deepen the stack.
			retry:
			try
			{
				Logger.Log("Connecting streamer " + streamerType);
				if (UserConfigurationBean.getInstance().LoggedIn)
				{
					//to get new streamer url when streamerURL == null initially along with streamer type
					//when server returns 401 UNAUTHORISED we should get new streamer url based on streamer type.
					if (streamerURL == null || streamerId == null)
						getStreamingURL(streamerType); //get url 

					if (streamerURL != null)
					{
						try
						{
							Uri uri = new Uri(streamerURL);


							HttpWebRequest streamerRequest = (HttpWebRequest)WebRequest.Create(streamerURL);
							streamerRequest.Timeout = SOCKET_CONNECT_TIMEOUT;
							streamerRequest.Method = "GET";
							streamerRequest.ProtocolVersion = HttpVersion.Version10; 		// disable Keep-Alive functionality.


							streamerRequest.CookieContainer = new CookieContainer();

							Logger.Log("streaming url is : " + streamerURL + "  : and streamer id is : " + streamerId + " : urihost is : http://" + uri.Host + "/");
							// The StreamerID cookie is scoped to the host of the streaming URL,
							// under the http scheme.
							streamerRequest.CookieContainer.Add(new Uri("http://" + uri.Host + "/"),
								new Cookie("StreamerID", streamerId));


							if (Constants.isProxyEnabled)
							{
								WebProxy webProxy = getProxy();

								streamerRequest.Proxy = webProxy;
							}

							HttpWebResponse streamerResponse = (HttpWebResponse)streamerRequest.GetResponse();

							Stream response = streamerResponse.GetResponseStream();

							// The compressed response is buffered before being wrapped, and
							// readStreamerMessage checks bufferedStream to tell whether a
							// connection exists.
							bufferedStream = new BufferedStream(response, STREAM_BUFFER_SIZE);

							//because data stream is compressed using LZW

							lzwStream = new LZWInputStream(bufferedStream, false);

							doRun = true;

							isRunning = true;
							Controller.updateConnectionStatus("TRUE");
							// After each successful connect the subscriptions are requested again;
							// this call blocks for as long as executeAPI's attempts take.
							resubscribeTickers();
						}
						catch (Exception e)
						{
							// On any failure the loop waits 5 s and retries with a fresh URL.
							// getStreamingURL sets LoggedIn false when the server's status is not
							// "1", and that ends the retries at the LoggedIn check.
							doRun = false;
							isRunning = false;
							Thread.Sleep(5000);
							Logger.Log(streamerType + " Streamer Thread start Failed" + streamerURL + " " + e.Message + " trace is : " + e.StackTrace);


							//connect to net failed
							Controller.updateConnectionStatus("FALSE");
							Logger.Log("Setting is connected false (Streamer Thread start Failed)");


							streamerURL = null;
							streamerId = null;

							// Retries every 5 seconds while logged in.
							goto retry;//connect again
						}

					}
				}
				else
				{
					doRun = false;
					isRunning = false;
					//connect to net failed
					Controller.updateConnectionStatus("FALSE");
					Logger.Log(" Streamer Thread start Failed - Not logged in for " + streamerURL);
				}

			}
			catch (WebException webex)
			{

				// Only exceptions thrown outside the inner try, for example from getStreamingURL,
				// land here; there is no retry from this point.
				if (webex.Message == Constants.UNABLE_TO_CONNECT_TO_SERVER)
				{
					Logger.Log("RTDSTreamer.cs (unable to connect to net) " + streamerId + "  " + streamerURL + "  " + webex.Message);
					Controller.updateConnectionStatus("FALSE");
				}
				Logger.Log("web exception in RTDStreamer : message " + webex.Message + "  trace: " + webex.StackTrace);

			}
			catch (Exception e)
			{
				Logger.Log("Failed while connecting to streamer URL : " + streamerURL + e.Message + e.StackTrace);

				//connect to net failed
				Controller.updateConnectionStatus("FALSE");

			}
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
				webProxy.Credentials = new NetworkCredential(Constants.PROXY_USERNAME, Constants.PROXY_PASSWORD);
			}

			Logger.Log("streamer proxy address is : "+webProxy.Address);
			return webProxy;
		}

		/// <summary>
		/// Sends STREAMERTYPE to the validate API through executeAPI and expects a JSON object of
		/// strings. A status of "1" supplies streamingURL and streamerId; anything else clears both
		/// and marks the user logged out.
		/// </summary>
		private void getStreamingURL(string type)
		{
			Logger.Log("CALLING GET STREAMER URL");
			string validateAPIURL = RTDProperties.getInstance().get("validateAPI");
			string url = validateAPIURL + "?STREAMERTYPE=" + type;

			NetworkController netController = new NetworkController();
			string responseString = netController.executeAPI(url);

			if (responseString == null)
			{
				Logger.Log("Exception Reading Streaming URl - Empty response for "+ type);
				streamerURL = null;
				streamerId = null;
			}
			else
			{
				JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
				// An exception here reaches connect's outer catch, which logs it and updates the
				// status without retrying.
				Dictionary<string, string> dict = jsSerializer.Deserialize<Dictionary<string, string>>(responseString);

				string status = null;
				dict.TryGetValue("status", out status);
				if (status != null && status.Equals("1"))
				{
					// Writing LoggedIn on both branches is what ends or continues connect's retry
					// loop.
					UserConfigurationBean.getInstance().LoggedIn = true;
					dict.TryGetValue("streamingURL", out streamerURL);
					dict.TryGetValue("streamerId", out streamerId);

					Logger.Log("get streamer url is : " + streamerURL + "Stremer id : " + streamerId);
					Constants.loginIntoRTDorEQFlag = false;
				}
				else
				{
					UserConfigurationBean.getInstance().LoggedIn = false;
					streamerURL = null;
					streamerId = null;
				}

			}
		}

		/// <summary>
		/// Bytes collect in messageAccumulator across reads, so a frame split over two reads is
		/// joined. Example: reading "AB" and then "C?" yields the one frame "ABC".
		/// </summary>
		private void readStreamerMessage()
		{
			byte[] buffer = new byte[1024];

			MemoryStream messageAccumulator = new MemoryStream();
			int bytesread = -1;
			//  63 - '?'
			try
			{
			// The first connect happens only when no stream exists; a replacement thread started
			// from the catch below skips it, because lzwStream stays set.
			if (lzwStream == null)
			{

				connect();

			}


			while (doRun)
			{
				if (bufferedStream == null)
				{
					connect();
				}

				if (bufferedStream.CanRead)
				{
					bytesread = lzwStream.read(buffer);

					// When read returns -1, connect opens a new stream, and the for loop below
					// does nothing for that pass.
					if (bytesread == -1)
					{
						connect();
					}

					for (int i = 0; i < bytesread; i++)
					{
						if (buffer[i] == 63)
						{
							byte[] frame = messageAccumulator.ToArray();
							if (frame.Length != 0)
							{
								// A frame may contain several messages separated by
								// Constants.TERMINATOR; empty pieces are dropped.
								string message = Encoding.ASCII.GetString(frame, 0, frame.Length);

								string[] splittedStreamMsg = message.Split(pattern, StringSplitOptions.RemoveEmptyEntries);
								for (int len = 0; len < splittedStreamMsg.Length; len++)
								{
									// Recorded in FILETIME form, 100-ns ticks; LastUpdateTime
									// exposes it.
									lastUpdateTime = DateTime.Now.ToFileTime();
									parseStreamerMessage(splittedStreamMsg[len]);
								}
							}
							// The accumulator is emptied at every '?', so the next frame starts
							// clean even when this one was empty.
							messageAccumulator.SetLength(0);
						}
						else
						{
							messageAccumulator.Write(buffer, i, 1);
						}
					}
			}
				
			}
			}
			catch (Exception exp)
			{
				try
				{
					if (bufferedStream != null)
						bufferedStream.Close();
				}
				catch (Exception)
				{
					Logger.Log("readstreammsg (exception in nested try ) : "+exp.Message+"  trace :"+exp.StackTrace);
				}
				// Clearing the stream, URL and id makes the replacement thread reconnect with
				// newly fetched values.
				bufferedStream = null;
				streamerURL = null;
				streamerId = null;
				// The check skips reconnecting when disconnect() aborted the thread; it relies on
				// the framework's English message text. Otherwise a new reader thread connects
				// again and goes on reading.
				if(!exp.Message.Equals("Thread was being aborted."))
				{
					Logger.Log("RTDStreamer.cs readStreamerMEssage  caught in exception  "+exp.Message+"  stack trace: "+exp.StackTrace);
					// The new thread enters the loop only if doRun is still true; there,
					// bufferedStream is null, so it calls connect before reading.
					messageReader = new Thread(new ThreadStart(readStreamerMessage));
					messageReader.Start();
				}

			}
		}
		/// <summary>
		/// Tuples are name, Constants.FIELD_SEP, value. A ticker tuple must come before its fields,
		/// and fields that come before any ticker are skipped. Each field name is mapped through
		/// getStreamerMappedValue, and a null mapping drops the tuple. Every remaining field is
		/// queued once for each key in that ticker's set in Controller.m_MappedToUpdatedTicker.
		/// </summary>
		private void parseStreamerMessage(string message)
		{
			try
			{
				string tickerVal = string.Empty;
				HashSet<string> updatedTickers = null;

				string[] splittedMessage = message.Split(streamerDelimiter, StringSplitOptions.RemoveEmptyEntries);
				
				for (int i = 0; i < splittedMessage.Length; i++)
				{
					
					string latestupdatedata = splittedMessage[i];
				
					if (latestupdatedata.Length == 0)
						continue;


					int fieldSeparatorIndex = latestupdatedata.IndexOf(Constants.FIELD_SEP);
					// A result of -1 (no separator) or 0 (empty name) skips the tuple.
					if (fieldSeparatorIndex <= 0)
						continue;


				
					string fieldName = latestupdatedata.Substring(0,fieldSeparatorIndex);
					fieldName = UserConfigurationBean.getInstance().getStreamerMappedValue(fieldName);
					
					if (fieldName == null)
						continue;

					// The value is everything after the first separator, so it may contain further
					// separators.
					string fieldValue = latestupdatedata.Substring(fieldSeparatorIndex + 1);
					

					if (fieldName.Equals("LTT"))
					{
						// A literal "null" in any letter case is passed on unchanged.
						if (fieldValue != null && fieldValue.Length > 0 && !String.Equals(fieldValue, "null", StringComparison.OrdinalIgnoreCase))
						{
							fieldValue = formatTime(fieldValue);
						}
					}

					if (fieldName.Equals("TRADE_DATE"))
					{
						if (fieldValue != null && fieldValue.Length > 0 &&
							!String.Equals(fieldValue, "null", StringComparison.OrdinalIgnoreCase))
						{
							fieldValue = Constants.formatDate(fieldValue);
						}
					}


					
					
					if (fieldName == Constants.TICKER_KEY )
					{
						// A later ticker tuple switches the target. TryGetValue sets
						// updatedTickers to null for an unknown ticker, so that ticker's fields
						// are dropped.
						tickerVal = fieldValue;
						//check wether this ticker is present in tickers map for updated tickers in Controller.m_MappedToUpdatedTicker
						Controller.m_MappedToUpdatedTicker.TryGetValue(tickerVal, out updatedTickers);
					}
					else
					{
						if (tickerVal.Length == 0)
							continue;
						if (updatedTickers != null)
						{
							IEnumerator enumerator = updatedTickers.GetEnumerator();
							while (enumerator.MoveNext())
							{
								string[] splitted = new string[2];
							
								//ticker__field__col there can be multiple
								//requests working on a same ticker they may want different fields - 
								//hence one message for each ticker mapped to it
								splitted[0] = fieldName + "@" + enumerator.Current.ToString();
  						
								splitted[1] = fieldValue;
								dataHandlerQueue.Enqueue(splitted);
							
							}
						}

					}


				}

			}
			catch (Exception e)
			{
				Logger.Log("Exception while parsing- " + e.Message+e.StackTrace);
			}

		}

		/// <summary>
		/// Only lengths 5, 6, 8 and 9 are reformatted, and any other length comes back unchanged.
		/// Example: "064726" becomes "06:47:26", and "90551049" becomes "9:05:51.049".
		/// </summary>
		private string formatTime(string val)
		{
			try
			{
				//06:47:26
				if (val.Length == 6)
				{
					string hours = val.Substring(0, 2);
					string min = val.Substring(2, 2);
					string sec = val.Substring(4, 2);

					val = hours + ":" + min + ":" + sec;
				}
				//8:24:21
				else if (val.Length == 5)
				{
					string hours = val.Substring(0, 1);
					string min = val.Substring(1, 2);
					string sec = val.Substring(3, 2);

					val = hours + ":" + min + ":" + sec;
				}
				// 114819 925
				else if (val.Length == 9)
				{
					string hours = val.Substring(0, 2);
					string min = val.Substring(2, 2);
					string sec = val.Substring(4, 2);
					string milli = val.Substring(6, 3);

					val = hours + ":" + min + ":" + sec + "." + milli;
				}
				//9:05:51 049
				else if (val.Length == 8)
				{
					string hours = val.Substring(0, 1);
					string min = val.Substring(1, 2);
					string sec = val.Substring(3, 2);
					string milli = val.Substring(5, 3);

					val = hours + ":" + min + ":" + sec + "." + milli;
				}
			}
			catch (Exception ex)
			{
				Logger.Log("exception in parsetime : " + ex.Message + "   trace is : " + ex.StackTrace);
				return val;
			}

			return val;
		}

		// we check where streamers are running.
		// if type and doRun is true . that means streamers are running
		// we want to resubscribe to the tickers streamer fails.
		// resubscribe tickers through api streamresubscribe
		private void resubscribeTickers()
		{
			// doRun is true only after connect opened a stream, so resubscription runs only for a
			// live connection.
			if (doRun && streamerType != null)
			{
				string resubAPIURL = UserConfigurationBean.getInstance().getValue(Constants.RESUBSCRIBE_URL_KEY);
				string resubAPIWithParams = resubAPIURL + "?TYPE=" + streamerType;

				NetworkController netController = new NetworkController();

				Logger.Log("resubscribe query(" + streamerType + ") is : " + resubAPIWithParams);
				netController.executeAPI(resubAPIWithParams);
			}

		}

		/// <summary>
		/// Abort raises a ThreadAbortException in the reader, and the reader's catch closes the
		/// buffered stream but does not start a replacement thread for that message.
		/// </summary>
		public void disconnect()
		{

			messageReader.Abort();
			doRun = false;
			isRunning = false;
			lzwStream = null;

		}
		/// <summary>
		/// Stays 0 until the first message has been parsed.
		/// </summary>
		public long LastUpdateTime
		{
			get { return lastUpdateTime; }
		}

	}
}
