/*
 * Describes the server that the open connection reports: the family that the steps compare with,
 * the system catalog table that the select step reads on it, and the bind list file that the
 * "Packages not bound" advice names.
 */
using System;

namespace TestConn
{
	public class ServerInfo
	{
		/// <summary>
		/// Server family: "LUW" (Linux/Unix/Windows), "ZOS", "ISERIES", "VM", "VSE", "IDS",
		/// "UNIVERSE" or "UNIDATA".
		/// </summary>
		internal String					serverType;
		internal String					serverVersion;
		/// <summary>
		/// System catalog table read by the select step on this family.
		/// </summary>
		internal String					systableName;
		/// <summary>
		/// Bind list file that binds the packages for this family.
		/// </summary>
		internal String					bndFile;
		/// <summary>
		/// The type as the provider reported it, for example "DB2/LINUXX8664", or "AS" for iSeries.
		/// </summary>
		internal String					serverTypeReportedByProvider;

		internal static ServerInfo GetServerInfo( String serverType, String serverVersion)
		{
			ServerInfo info = new ServerInfo();
			String reported = ( serverType == null) ? "" : serverType.Trim().ToUpper();

			info.serverTypeReportedByProvider = serverType;
			info.serverVersion = serverVersion;
			// Linux, Unix and Windows servers report "DB2/" and their platform, and anything not
			// recognised below is taken as one of them.
			info.serverType = "LUW";
			info.systableName = "SYSIBM.SYSTABLES";
			info.bndFile = "db2ubind.lst";

			if ( reported.StartsWith( "AS"))
			{
				info.serverType = "ISERIES";
				info.systableName = "QSYS2.SYSTABLES";
				info.bndFile = "ddcs400.lst";
			}
			else
				if ( reported == "DB2" || reported.StartsWith( "DSN") || reported.IndexOf( "MVS") != -1 || reported.IndexOf( "Z/OS") != -1)
			{
				info.serverType = "ZOS";
				info.bndFile = "ddcsmvs.lst";
			}
			else
				if ( reported.IndexOf( "UNIVERSE") != -1 || reported.IndexOf( "UNIDATA") != -1)
			{
				info.serverType = ( reported.IndexOf( "UNIVERSE") != -1) ? "UNIVERSE" : "UNIDATA";
				info.systableName = "UV_TABLES";
			}
			else
				if ( reported.StartsWith( "IDS") || reported.IndexOf( "INFORMIX") != -1)
			{
				info.serverType = "IDS";
				info.systableName = "systables";
			}
			else
				if ( reported.IndexOf( "VSE") != -1 || reported.IndexOf( "VM") != -1)
			{
				info.serverType = ( reported.IndexOf( "VSE") != -1) ? "VSE" : "VM";
				info.systableName = "SYSTEM.SYSCATALOG";
				info.bndFile = ( info.serverType == "VSE") ? "ddcsvse.lst" : "ddcsvm.lst";
			}
			return info;
		}
	}
}
