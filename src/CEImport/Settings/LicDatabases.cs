/*
 * Serializable record of a server and database name with the first and last times it was used.
 */
using System;
using CECommon;
using CECommon.Interfaces;

namespace CEImport.Settings
{
    [Serializable()]
	public class LicDatabases
	{
		public string Servername { get; set; }

		public string Databasename { get; set; }

		public DateTime LastUsed { get; set; }

		public DateTime FirstUsed { get; set; }
	}
}
