/*
 * Undo command that swaps one terrain host's instance properties between two captured snapshots,
 * each time restoring a snapshot onto a clone of the terrain document and committing that clone
 * through the terrain service.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Types;

namespace GalvoFen.Terrain
{
    #region ==================== Undo: đổi một hố/tuyến ====================

    internal sealed class TerrainInstUndoCmd : IBim3dUndoCommand
    {
        private readonly string _id;
        private readonly Dictionary<string, object?> _before;
        private readonly Dictionary<string, object?> _after;

        public TerrainInstUndoCmd(string description, string hostId,
            Dictionary<string, object?> before, Dictionary<string, object?> after)
        {
            Description = description; _id = hostId; _before = before; _after = after;
        }

        public string Description { get; }
        public string Tag => "terrain:inst";

        public void Undo() => Apply(_before);
        public void Redo() => Apply(_after);

        /// <summary>
        /// Edits a clone rather than the live document, and a host that is no longer found throws
        /// before anything is committed.
        /// </summary>
        private void Apply(Dictionary<string, object?> s)
        {
            TerrainService svc = TerrainService.Instance;
            TerrainDoc working = svc.Doc.Clone();
            ITerrainTypeHost h = TypeCore.Host(working, _id) ?? throw new InvalidOperationException(
                "Hố, tuyến không còn trong dự án.");
            TerrainProps.RestoreInst(h, s);
            if (!svc.Commit(working, out string? err))
                throw new InvalidOperationException(err ?? "Không ghi được địa hình.");
            // Reached only after a successful commit, so hosts are notified of the committed
            // state.
            TypeService.Instance.NotifyHosts();
        }
    }

    #endregion
}
