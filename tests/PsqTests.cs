using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using NorriRel.Stubs;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace NorriRel.Tests
{
	public class PsqTests : IDisposable
	{
		readonly HttpListener _service;
		readonly Functions _functions = new Functions();

		// Starts the quote service's stand-in on a free loopback port as the proxy, and connects the add-in as Excel does.
		public PsqTests()
		{
			// Binding to port 0 makes the system choose a free port, and stopping right away
			// releases it so the listener can take it.
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			var port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			_service = QuoteService.Start(port.ToString());
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
			Array custom = new object[0];
			_functions.OnConnection(new Excel.Application(), Extensibility.ext_ConnectMode.ext_cm_Startup, null, ref custom);
		}

		public void Dispose()
		{
			_service.Close();
		}

		object Psq(object ticker, object infoCode)
		{
			return _functions.PSQ(new Excel.Range { Value2 = ticker }, infoCode);
		}

		[Fact]
		public void QuotesEachInfoCode()
		{
			Assert.Equal(12.5, Psq("EXM", Missing.Value));
			Assert.Equal(12.5, Psq(" exm ", "price"));
			Assert.Equal(12.5, Psq("EXM", "CHANGE"));
			Assert.Equal("Example, Inc.", Psq("EXM", "NAME"));
			Assert.Equal(new DateTime(2026, 12, 11).ToShortDateString(), Psq("EXM", "DATE"));
			Assert.Equal(new DateTime(2026, 12, 11, 15, 59, 0).ToShortTimeString(), Psq("EXM", "TIME"));
		}

		[Fact]
		public void RejectsEmptyCellAndNonStringInfoCode()
		{
			// Assert.Throws passes only when the thrown type is exactly Exception, not a subclass
			// of it.
			Assert.Throws<Exception>(() => Psq(null, "PRICE"));
			Assert.Throws<Exception>(() => Psq("EXM", 1.0));
		}
	}
}
