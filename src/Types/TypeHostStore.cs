using System;
using System.Collections.Generic;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    /// <summary>
    /// One editable document kind that type sources attach to; several sources may share one store,
    /// and the registry lists each store once.
    /// </summary>
    public abstract class TypeHostStore
    {
        public abstract string Id { get; }
        public abstract string Name { get; }            // nhãn trong hộp thoại

        /// <summary>Khung đang dùng. Có thể null.</summary>
        public abstract object Current { get; }

        /// <summary>Bản sao để sửa-không-áp.</summary>
        public abstract object CloneForEdit();

        /// <summary>Ghi khung. false → không ghi được.</summary>
        public abstract bool Commit(object doc, out string err);

        /// <summary>Thông báo khi ghi lỗi.</summary>
        public abstract string CommitFailText { get; }

        /// <summary>
        /// Forces the store's view to rebuild without a commit.
        /// </summary>
        public abstract void Kick();

        /// <summary>Phần hiển thị kho này đem vào so kiểu (null = không có phần đó).</summary>
        public virtual string ViewBrief(object doc, IReadOnlyList<TypeDef> types) => null;

        /// <summary>Giống <see cref="ViewBrief"/> nhưng của khung đang dùng.</summary>
        public virtual string CurrentBrief(IReadOnlyList<TypeDef> types) => ViewBrief(Current, types);

        /// <summary>So hiển thị TRƯỚC và SAU một lần sửa kiểu.</summary>
        public virtual bool KickOnTypeEdit(string before, string after)
            => !string.Equals(before, after, StringComparison.Ordinal);

        /// <summary>
        /// The default raises at once; subclasses may defer the call.
        /// </summary>
        public virtual void NotifyLoaded(Action raise) => raise();

        /// <summary>Dựng lại chỉ vài tên. Mặc định gọi <see cref="Kick"/>.</summary>
        public virtual void Rebuild(IReadOnlyCollection<string> ids) => Kick();

        /// <summary>
        /// Returns Id so a store shows by its key in lists and logs.
        /// </summary>
        public override string ToString() => Id;
    }
}
