 /*
  * Sends HTTP requests to paths appended to a base URL and returns or hands back the server's
  * reply. The first overload is fully synchronous and returns the body text. The other overloads
  * begin asynchronous operations and block on the RequestState's event until a callback sets it.
  * They then pass the completed IAsyncResult, kept in an instance field, to the caller's callback.
  */
 using System;
 using System.IO;
 using System.Net;
 using System.Threading;
 using System.Text;
 
 namespace NoSharp
 {
 	public class WebService
 	{
 		protected readonly string URL;

		protected IAsyncResult RequestResult;

		protected IAsyncResult ResponseResult;

		static WebService()
		{
			// Makes POSTs send their body at once instead of first waiting for a 100-Continue
			// reply.
			ServicePointManager.Expect100Continue = false;
		}

		public WebService(string url)
		{
			URL = url;
		}

		public string Request(string path, string data = null)
		{
			string result = null;
			var target = URL + path;

			var req = WebRequest.Create(target) as HttpWebRequest;

			// With null data the request keeps its default method and timeout; only posts get the
			// 5000 ms timeout and a JSON content type.
			if (data != null)
			{
				var dataBytes = Encoding.UTF8.GetBytes(data);

				req.Method = "POST";
				req.ContentLength = dataBytes.Length;
				req.ContentType = "application/json";
				req.Timeout = 5000;

				var stream = req.GetRequestStream();
				stream.Write(dataBytes, 0, dataBytes.Length);

				stream.Close();
			}

			var response = req.GetResponse().GetResponseStream();

			var reader = new StreamReader(response);
			result = reader.ReadToEnd();
			reader.Close();

			return result;
		}

		public void Request(string target, AsyncCallback onResp)
		{
			var targetUri = URL + target;

			var req = WebRequest.Create(targetUri) as HttpWebRequest;

			var state = new RequestState(req);

			// no request data, get response from server immediately
			BeginGetResponse(req, state);

			// Returns once ResponseCallback has stored the completed result and signalled the
			// event.
			state.AsyncDone.WaitOne();

			onResp(ResponseResult);
		}

		public void Request(string target, string data, AsyncCallback onReq, AsyncCallback onResp)
		{
			var targetUri = URL + target;
			var dataBytes = Encoding.UTF8.GetBytes(data);

			// data request

			var req = WebRequest.Create(targetUri) as HttpWebRequest;

			req.Method = "POST";
			req.ContentLength = dataBytes.Length;
			req.ContentType = "application/json";
			req.Timeout = 5000;

			var state = new RequestState(req, dataBytes, onReq, onResp);
			var stream = req.GetRequestStream();

			// post request
			stream.BeginWrite(dataBytes, 0, dataBytes.Length, new AsyncCallback(RequestCallback), state);

			// Waits for RequestCallback, which signals only after the body write has completed.
			state.AsyncDone.WaitOne();

			onReq(RequestResult);

			// A ManualResetEvent stays signalled, so without this reset the next WaitOne would
			// return before the response arrives.
			state.AsyncDone.Reset();

			// Closes the request stream so the body is finished before the response is begun.
			req.GetRequestStream().Close();

			// get response
			BeginGetResponse(req, state);

			state.AsyncDone.WaitOne();

			onResp(ResponseResult);
		}

		// Under mono the response would resume on the caller's synchronization context (a form's),
		// which the WaitOne after this call blocks until the timeout, so it is begun without one.
		protected void BeginGetResponse(WebRequest req, RequestState state)
		{
			var context = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(null);
			req.BeginGetResponse(new AsyncCallback(ResponseCallback), state);
			SynchronizationContext.SetSynchronizationContext(context);
		}

		protected void RequestCallback(IAsyncResult result)
		{
			// The callback stores the result before it signals, so the waiting thread reads a
			// field that is already set.
			if (result.IsCompleted)
			{
				RequestResult = result;
				var state = result.AsyncState as RequestState;

				state.AsyncDone.Set();
			}
			else
			{
				throw new WebException("Incomplete request");
			}
		}

		protected void ResponseCallback(IAsyncResult result)
		{
			if (result.IsCompleted)
			{
				ResponseResult = result;
				var state = result.AsyncState as RequestState;

				state.AsyncDone.Set();
			}
			else
			{
				throw new WebException("Incomplete response");
			}
		}

		public class RequestState
		{
			public readonly WebRequest Request;
			public readonly AsyncCallback OnRequest;
			public readonly AsyncCallback OnResponse;
			public readonly byte[] RequestData;
			/// <summary>
			/// Starts unsignalled and is set by either callback.
			/// </summary>
			public readonly ManualResetEvent AsyncDone;

			public RequestState(WebRequest wr, byte[] reqData = null, AsyncCallback onReq = null, AsyncCallback onResp = null)
			{
				Request = wr;
				RequestData = reqData;
				OnRequest = onReq;
				OnResponse = onResp;
				AsyncDone = new ManualResetEvent(false);
			}

			/// <summary>
			/// Blocks on a fresh synchronous fetch and returns the whole body as text.
			/// </summary>
			public string GetResponse()
			{
				var responseStream = Request.GetResponse().GetResponseStream();

				using (var reader = new StreamReader(responseStream))
					return reader.ReadToEnd();
			}
		}
	}
}
