// Stand-in for the game's receipt server: POST <api>/v2/api/verifyReceipt on this machine. It
// answers "member" for a purchase json whose signature the store made (Android) or an app receipt
// holding a purchase (iPhone), "no_purchase" otherwise; 400 for a body that is not JSON.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine.Purchasing;

public class ReceiptServer
{
	readonly HttpListener listener = new HttpListener();

	/// <summary>A status the server answers every request with while it is set (503: maintenance).</summary>
	public int Outage;

	public ReceiptServer(string apiUrl)
	{
		listener.Prefixes.Add(apiUrl.TrimEnd('/') + "/");
		listener.Start();
		Task.Run(Serve);
	}

	public void Stop()
	{
		listener.Close();
	}

	async Task Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await listener.GetContextAsync();
			}
			catch (Exception)
			{
				return;
			}
			string body = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			string headers = string.Join(" ", context.Request.Headers.AllKeys.Where(k => k.StartsWith("x-")).Select(k => k + ": " + context.Request.Headers[k]));
			int status = context.Request.Url.AbsolutePath.EndsWith("/v2/api/verifyReceipt") && context.Request.HttpMethod == "POST" ? Outage : 404;
			string answer = string.Empty;
			if (status == 0)
			{
				try
				{
					answer = Verify(body);
					status = 200;
				}
				catch (Exception)
				{
					status = 400;
				}
			}
			Console.WriteLine("[ReceiptServer] " + headers + " " + body + " -> " + status + " " + answer);
			context.Response.StatusCode = status;
			byte[] bytes = Encoding.UTF8.GetBytes(answer);
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}

	static string Verify(string body)
	{
		using (JsonDocument doc = JsonDocument.Parse(body))
		{
			JsonElement root = doc.RootElement;
			long purchased = 0;
			if (root.TryGetProperty("json", out JsonElement json) && json.ValueKind == JsonValueKind.Object
				&& root.TryGetProperty("signature", out JsonElement signature) && signature.GetString() == Store.Sign(json.GetRawText()))
				purchased = json.GetProperty("purchaseTime").GetInt64();
			else if (root.TryGetProperty("receipt", out JsonElement receipt) && AppReceiptHolds(receipt.GetString()))
				purchased = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			string expires = purchased == 0 ? string.Empty : DateTimeOffset.FromUnixTimeMilliseconds(purchased).AddMonths(1).ToString("yyyy-MM-dd HH:mm:ss");
			return JsonSerializer.Serialize(new { status = purchased == 0 ? "no_purchase" : "member", receipt_expires = expires, free_play_count = 0 });
		}
	}

	static bool AppReceiptHolds(string receipt)
	{
		try
		{
			using (JsonDocument doc = JsonDocument.Parse(Convert.FromBase64String(receipt)))
				return doc.RootElement.GetProperty("in_app").GetArrayLength() > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
