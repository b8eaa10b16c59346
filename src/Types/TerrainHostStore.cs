/*
 * Adapts the terrain service to the type-store contract as a single shared instance. It forwards
 * read, clone, commit and kick directly, with no exception handling, and builds its brief from the
 * document through TypeCore.Brief.
 */
using System.Collections.Generic;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    public sealed class TerrainHostStore : TypeHostStore
    {
        public static TerrainHostStore Instance { get; } = new TerrainHostStore();

        TerrainHostStore() { }

        public override string Id => "terrain";
        public override string Name => "Địa hình";

        /// <summary>
        /// Unlike the site store, nothing here catches exceptions from the service.
        /// </summary>
        public override object Current => GalvoFen.Terrain.TerrainService.Instance.Doc;

        public override object CloneForEdit() => GalvoFen.Terrain.TerrainService.Instance.Doc.Clone();

        /// <summary>
        /// A document that is not a TerrainDoc sets err to null and returns false.
        /// </summary>
        public override bool Commit(object doc, out string err)
            => doc is GalvoFen.Terrain.TerrainDoc d
                ? GalvoFen.Terrain.TerrainService.Instance.Commit(d, out err)
                : (err = null, false).Item2;

        public override string CommitFailText => "Không ghi được địa hình.";

        public override void Kick() => GalvoFen.Terrain.TerrainService.Instance.Kick();

        /// <summary>
        /// A non-terrain or null doc yields null, which means no view part for this store.
        /// </summary>
        public override string ViewBrief(object doc, IReadOnlyList<TypeDef> types)
            => doc is GalvoFen.Terrain.TerrainDoc d ? TypeCore.Brief(d, types) : null;
    }
}
