// Stand-in for the Extensibility assembly (the COM add-in interface), which no registry serves here.
using System;

namespace Extensibility
{
	public enum ext_ConnectMode
	{
		ext_cm_Startup
	}

	public enum ext_DisconnectMode
	{
		ext_dm_HostShutdown
	}

	/// <summary>
	/// What a COM add-in implements for the host that loads it.
	/// </summary>
	public interface IDTExtensibility2
	{
		void OnConnection(object host, ext_ConnectMode connectMode, object addInInst, ref Array custom);
		void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom);
		void OnAddInsUpdate(ref Array custom);
		void OnStartupComplete(ref Array custom);
		void OnBeginShutdown(ref Array custom);
	}
}
