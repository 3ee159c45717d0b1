/*
 * Turns completion settings and per-document overrides into one immutable decision about a
 * processed mail: whether to mark it read, delete it (optionally permanently) or move it, and
 * where to move it. Create is the only way to build a plan, because the constructor is private and
 * the properties are init-only. The target path is resolved only when a move is planned.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;

namespace CEImport.BaseConnectors
{
    internal sealed class MailFinalizationPlan
    {
        private MailFinalizationPlan() { }

        internal FinalizeLogic FinalizeLogic { get; private init; }

        internal bool ShouldSetRead { get; private init; }

        internal bool ShouldDelete { get; private init; }

        internal bool IsPermanentDelete { get; private init; }

        internal bool ShouldMove { get; private init; }

        internal bool CreateTargetFolderIfMissing { get; private init; }

        /// <summary>
        /// True if any action needs the message to be found first. A plan with none of the three
        /// can skip the lookup.
        /// </summary>
        internal bool NeedsMessageLookup => ShouldSetRead || ShouldDelete || ShouldMove;

        internal string? TargetFolderPath { get; private init; }

        internal string TargetFolderKind { get; private init; }

        internal static MailFinalizationPlan Create(CompletionSettings completionSettings, IDocumentProcess docProcess, bool isError, Func<string, string?>? convertCustomPathSegment = null)
        {
            ArgumentNullException.ThrowIfNull(completionSettings);
            ArgumentNullException.ThrowIfNull(docProcess);

            var finalizeLogic = docProcess.OverrideFinalizationLogic ?? completionSettings.FinalizeLogicMail;
            // Delete-only logic always deletes. OnSuccess logic deletes only when isError is
            // false, so a failed mail is kept. All other logic never deletes.
            var shouldDelete = finalizeLogic switch
            {
                FinalizeLogic.DeleteOnly or FinalizeLogic.DeleteOnly_Permanent => true,
                FinalizeLogic.OnSuccess or FinalizeLogic.OnSuccess_Permanent => !isError,
                _ => false
            };
            // Permanent only if deleting at all and the logic is one of the two _Permanent
            // variants.
            var isPermanentDelete = shouldDelete && finalizeLogic is FinalizeLogic.DeleteOnly_Permanent or FinalizeLogic.OnSuccess_Permanent;
            var shouldMove = finalizeLogic == FinalizeLogic.MoveOnly;

            return new MailFinalizationPlan
            {
                FinalizeLogic = finalizeLogic,
                ShouldSetRead = completionSettings.SetAsRead,
                ShouldDelete = shouldDelete,
                IsPermanentDelete = isPermanentDelete,
                ShouldMove = shouldMove,
                CreateTargetFolderIfMissing = completionSettings.IsMailFolderCustom,
                TargetFolderKind = isError ? "error" : "processed",
                TargetFolderPath = shouldMove
                    ? ResolveTargetFolderPath(completionSettings, docProcess, isError, convertCustomPathSegment)
                    : null
            };
        }

        private static string? ResolveTargetFolderPath(CompletionSettings completionSettings, IDocumentProcess docProcess, bool isError, Func<string, string?>? convertCustomPathSegment)
        {
            // The override path for the outcome comes first and is returned unchanged, skipping
            // segment conversion.
            if (isError && !string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderErrorPath))
            {
                return docProcess.OverrideMailTargetFolderErrorPath;
            }

            if (!isError && !string.IsNullOrWhiteSpace(docProcess.OverrideMailTargetFolderProcessedPath))
            {
                return docProcess.OverrideMailTargetFolderProcessedPath;
            }

            if (!completionSettings.IsMailFolderCustom)
            {
                return completionSettings.MailFolderTargetPath;
            }

            // The path is split on '/', with empty segments dropped. Each segment goes through the
            // converter, and a null result keeps the original. The segments are then rejoined, so
            // "/A//B/" becomes "A/B" when there is no converter.
            var segments = completionSettings.MailFolderTargetPath.Split(["/"], StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < segments.Length; i++)
            {
                segments[i] = convertCustomPathSegment?.Invoke(segments[i]) ?? segments[i];
            }

            return string.Join("/", segments);
        }
    }
}
