// Stand-in for the Unity engine's UnityEngine.Networking: real HTTP through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class ConnectionConfig
	{
		public uint ConnectTimeout;
	}

	public class UploadHandlerRaw
	{
		internal readonly byte[] data;

		public UploadHandlerRaw(byte[] data)
		{
			this.data = data;
		}
	}

	public class DownloadHandlerBuffer
	{
		internal byte[] data = new byte[0];

		public string text { get { return Encoding.UTF8.GetString(data); } }
	}

	public class UnityWebRequest : IDisposable
	{
		static readonly HttpClient client = new HttpClient();
		readonly Dictionary<string, string> headers = new Dictionary<string, string>();

		public string url { get; set; }
		public string method { get; set; } = "GET";
		public UploadHandlerRaw uploadHandler { get; set; }
		public DownloadHandlerBuffer downloadHandler { get; set; }
		/// <summary>No response came.</summary>
		public bool isError { get; private set; }
		public string error { get; private set; }
		public long responseCode { get; private set; }

		public void SetRequestHeader(string name, string value)
		{
			headers[name] = value ?? string.Empty;
		}

		public AsyncOperation Send()
		{
			AsyncOperation operation = new AsyncOperation();
			Task.Run(async () =>
			{
				try
				{
					HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
					request.Content = new ByteArrayContent(uploadHandler?.data ?? new byte[0]);
					foreach (KeyValuePair<string, string> header in headers)
						if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
							request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
					HttpResponseMessage response = await client.SendAsync(request);
					responseCode = (long)response.StatusCode;
					if (downloadHandler != null)
						downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
				}
				catch (Exception e)
				{
					isError = true;
					error = e.Message;
				}
				operation.done = true;
			});
			return operation;
		}

		/// <summary>
		/// Releases nothing; Unity's Dispose frees the request's native resources.
		/// </summary>
		public void Dispose() { }
	}
}
