/*
 * Holds archive purge options: which targets to purge, the age in months and the server. It writes
 * them to and reads them from an XML element named ArchivePurgeSettings. Validate warns when a
 * purge is enabled with zero months.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Xml;
using Telerik.Reporting;
using System.IO.Compression;
using CECommon.Structures;
using CECommon;
using CECommon.Interfaces;

namespace CEImport.Settings
{
    public class ArchivePurgeSettings
    {
        public bool IsPurgeDatabase { get; set; }

        public bool IsPurgeArchivedMessage { get; set; }

        public bool IsPurgeArchivedFiles { get; set; }

        public int PurgeMonths { get; set; }

        public Guid PurgeServerId { get; set; }

        /// <summary>
        /// Resolved from LicenseSettings.Servers on every read. It returns null unless exactly one
        /// server matches, so a missing server or duplicate ids both give null.
        /// </summary>
        public LicensedServer PurgeServer
        {
            get
            {
                var res = LicenseSettings.Servers.Where(p => p.ServerId.Equals(PurgeServerId)).ToList();
                if (res.Count == 1)
                {
                    return res[0];
                }
                else return null;
            }
            set
            {
                // Setting null replaces the stored id with a default Guid instead of keeping the
                // previous server's id.
                if (value == null)
                {
                    PurgeServerId = new Guid();
                    return;
                }
                PurgeServerId = value.ServerId;
            }
        }

        /// <summary>
        /// The element names must match those read by LoadFromXml. Booleans are written as "True"
        /// or "False" and the Guid in its default string format.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement("ArchivePurgeSettings");
            XmlElement nd = xml.CreateElement("PurgeMonths");
            nd.InnerText = this.PurgeMonths.ToString();
            xnMain.AppendChild(nd);
            
            nd = xml.CreateElement("IsPurgeDatabase");
            nd.InnerText = this.IsPurgeDatabase.ToString();
            xnMain.AppendChild(nd);

            nd = xml.CreateElement("IsPurgeArchivedMessage");
            nd.InnerText = this.IsPurgeArchivedMessage.ToString();
            xnMain.AppendChild(nd);

            nd = xml.CreateElement("IsPurgeArchivedFiles");
            nd.InnerText = this.IsPurgeArchivedFiles.ToString();
            xnMain.AppendChild(nd);

            nd = xml.CreateElement("PurgeServerId");
            nd.InnerText = this.PurgeServerId.ToString();
            xnMain.AppendChild(nd);

            return xnMain;
        }

        /// <summary>
        /// Expects the parent node of the element SaveToXml produced, because it selects the
        /// ArchivePurgeSettings child itself. The optional flag is passed through to each
        /// SettingsLoader call, and the method returns this so calls can be chained.
        /// </summary>
        public ArchivePurgeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            var xn = xnMain.SelectSingleNode("ArchivePurgeSettings");
            this.PurgeMonths = SettingsLoader.LoadInteger(xn, "PurgeMonths", optional);
            this.IsPurgeDatabase = SettingsLoader.LoadBoolean(xn, "IsPurgeDatabase", optional);
            this.IsPurgeArchivedMessage = SettingsLoader.LoadBoolean(xn, "IsPurgeArchivedMessage", optional);
            this.IsPurgeArchivedFiles = SettingsLoader.LoadBoolean(xn, "IsPurgeArchivedFiles", optional);
            this.PurgeServerId = SettingsLoader.LoadGuid(xn, "PurgeServerId", optional);
            return this;
        }

        /// <summary>
        /// Warns only when at least one purge flag is set and PurgeMonths is 0. For example,
        /// IsPurgeDatabase true with 0 months gives one warning, and 6 months gives an empty list.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var res = new List<ValidateResult>();
            if (IsPurgeArchivedFiles || IsPurgeArchivedMessage || IsPurgeDatabase)
            {
                if (PurgeMonths.Equals(0))
                {
                    res.Add(new ValidateResult("0 Months is selected for cleanup of the database, this will remove all the data", ValidateResult.Weights.Warning));
                }
            }
            return res;
        }
    }
}
