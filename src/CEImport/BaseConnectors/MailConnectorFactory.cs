/*
 * Builds the mail connector for an account. A set override delegate takes precedence; otherwise
 * the account's Exchange protocol picks the EWS or Microsoft Graph connector.
 */
using CECommon.Structures;
using CEImport.Settings;
using System;
using System.Threading;

namespace CEImport.BaseConnectors
{
    public static class MailConnectorFactory
    {
        /// <summary>
        /// When non-null, every Create call goes here instead of the protocol switch. Being static,
        /// it affects all callers until it is reset to null.
        /// </summary>
        internal static Func<BaseAccountSettings, Importer, bool, IProgress<ProgressMessage>, CancellationToken, BaseMailConnector>? CreateOverride { get; set; }

        public static BaseMailConnector Create(BaseAccountSettings account, Importer importer, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            if (CreateOverride != null)
            {
                return CreateOverride(account, importer, isTest, progress, ct);
            }

            return CreateDefault(account, importer, isTest, progress, ct);
        }

        private static BaseMailConnector CreateDefault(BaseAccountSettings account, Importer importer, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            switch (account.ExchangeMailProtocol)
            {
                case CECommon.ExchangeMailProtocols.Ews:
                    return new EwsConnector(importer, isTest, progress, ct);
                case CECommon.ExchangeMailProtocols.MSGraph:
                    return new MsGraphConnector(importer, isTest, progress, ct);
                default:
                    // Any protocol value other than Ews or MSGraph fails here instead of returning
                    // a connector.
                    throw new Exception("Unhandled ExchangeMailProtocol: " + account.ExchangeMailProtocol.ToString());
            }
        }
    }
}
