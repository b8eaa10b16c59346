/*
 * Adapts the 3D undo service to the ITabUndo interface through one shared instance, forwarding
 * state, tooltips and commands to Bim3dUndoService.Instance, which is looked up on each access.
 */
using System.Collections.Generic;

namespace GalvoFen
{
    internal sealed class Undo3D : ITabUndo
    {
        public static readonly Undo3D Instance = new();

        private static Services.Bim3dUndoService S => Services.Bim3dUndoService.Instance;

        public bool CanUndo => S.CanUndo;
        public bool CanRedo => S.CanRedo;
        public string UndoTip => S.UndoToolTip;
        public string RedoTip => S.RedoToolTip;

        public void Undo()
        {
            // Guarded, so a call with nothing to undo does nothing.
            if (S.CanUndo)
            {
                S.Undo();
            }
        }

        public void Redo()
        {
            if (S.CanRedo)
            {
                S.Redo();
            }
        }

        /// <summary>
        /// Builds label and action pairs from the undo or the redo history, depending on the flag;
        /// each action captures its own entry and passes it to JumpHistory.
        /// </summary>
        public IReadOnlyList<(string, System.Action)> History(bool undo)
        {
            List<(string, System.Action)> list = new();
            IReadOnlyList<Services.Bim3dUndoHistoryEntry> rows = undo ? S.BuildUndoHistoryEntries() : S.BuildRedoHistoryEntries();
            foreach (Services.Bim3dUndoHistoryEntry e in rows)
            {
                Services.Bim3dUndoHistoryEntry entry = e;
                list.Add((entry.Label, () => S.JumpHistory(entry)));
            }

            return list;
        }
    }
}
