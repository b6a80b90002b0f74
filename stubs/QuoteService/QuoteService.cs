// Stand-in for the stock quote service that PSQ downloads from, which can't be reached here.
// It answers GET /d/quotes.csv?s=TICKER&f=FIELDS from quotes.csv beside it; clients reach it as their proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace NorriRel.Stubs
{
	public static class QuoteService
	{
		static void Main(string[] args)
		{
			Start(args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on the port and answers each request as it comes.
		/// </summary>
		public static HttpListener Start(string port)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + port + "/");
			listener.Start();
			listener.BeginGetContext(Answer, listener);
			return listener;
		}

		static void Answer(IAsyncResult result)
		{
			var listener = (HttpListener)result.AsyncState;
			var context = listener.EndGetContext(result);
			listener.BeginGetContext(Answer, listener);

			var query = context.Request.QueryString;
			var ticker = (query["s"] ?? "").ToUpper();
			var row = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quotes.csv"))
				.Select(l => l.Split(new[] { ',' }, 5))
				.FirstOrDefault(r => r[0] == ticker);
			var response = context.Response;
			if (context.Request.Url.AbsolutePath != "/d/quotes.csv" || row == null)
				response.StatusCode = 404;
			else
			{
				// Fields in f's order: s symbol, l1 last price, d1 date, t1 time, n name (last, may hold a comma); text quoted.
				var codes = new[] { "s", "l1", "d1", "t1", "n" };
				var fields = Regex.Matches(query["f"] ?? "", "[a-z][0-9]?").Cast<Match>()
					.Select(m => Array.IndexOf(codes, m.Value))
					.Select(i => i < 0 ? "N/A" : i == 1 ? row[1] : "\"" + row[i] + "\"");
				var bytes = System.Text.Encoding.ASCII.GetBytes(string.Join(",", fields) + "\r\n");
				response.OutputStream.Write(bytes, 0, bytes.Length);
			}
			response.Close();
		}
	}
}
