/*
 * Lists display labels for the kinds of data source; some labels cover several database systems in
 * a single string.
 */
using System.Windows.Forms;

namespace DataQueryService.Installer
{
	public struct DatasourceTypes 
	{
		public const string C5 = "Dynamics C5 Native Database, Microsoft XAL Native Database";
		public const string Navision = "Dynamics Nav Native Database";
		public const string MSSQL = "MS SQL Database, Oracle Database (C5, XAL, NAV, Visma, Maconomy)";
		public const string MySQL51 = "DorleNia' MySQL Database";
		public const string MSAccess = "MS Access Database (Visual Administration)";
	}
}
