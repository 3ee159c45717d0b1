/*
 * Connector adding no members; it only passes importer, test flag, progress and cancellation token
 * to BaseConnector.
 */
using CEImport.Settings;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Threading;
namespace CEImport.BaseConnectors;

public class FileSystemConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
    : BaseConnector(imp, isTest, progress, ct)
{
}
