using System.Collections.Generic;
using GalvoFen.Services;

namespace GalvoFen.Types
{
    // Hoàn tác / làm lại một lần sửa kiểu: áp lại ảnh chụp của kho và của các phần tử.
    internal sealed class TypeUndoCmd : IBim3dUndoCommand
    {
        /// <summary>
        /// Snapshots of the store are kept as strings; Undo applies the before pair and Redo the
        /// after pair, both through the shared TypeService instance.
        /// </summary>
        private readonly string _storeBefore;
        private readonly string _storeAfter;
        private readonly List<HostTypeState> _before;
        private readonly List<HostTypeState> _after;

        public TypeUndoCmd(string description, string storeBefore, string storeAfter,
            List<HostTypeState> before, List<HostTypeState> after)
        {
            Description = description;
            _storeBefore = storeBefore;
            _storeAfter = storeAfter;
            _before = before;
            _after = after;
        }

        public string Description { get; }

        /// <summary>
        /// Groups this command with other type edits in the undo history.
        /// </summary>
        public string Tag => "types";

        public void Undo() => TypeService.Instance.ApplySnapshot(_storeBefore, _before);

        public void Redo() => TypeService.Instance.ApplySnapshot(_storeAfter, _after);
    }
}
