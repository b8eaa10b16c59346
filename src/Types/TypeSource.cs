/*
 * Defines the base contract for a type source: a registry identity, an Order used to sort sources,
 * the store it writes through, and how to find hosts in a document and read or write their type id
 * per family. Most virtual members have neutral defaults (empty lists, null, false), so a subclass
 * overrides only what it needs. The wording helpers chain into each other, and the selector
 * helpers default to building by family.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using GalvoFen.Anim4D;

namespace GalvoFen.Types
{
    public abstract class TypeSource
    {
        public abstract string Id { get; }

        /// <summary>
        /// TypeSources sorts all sources by this value, and on a family-id clash the lower value
        /// wins.
        /// </summary>
        public abstract int Order { get; }

        public abstract TypeHostStore Store { get; }

        public abstract IReadOnlyList<FamilyDef> Families { get; }

        public abstract bool Owns(ITypeHost h);

        public abstract IEnumerable<ITypeHost> Hosts(object doc);

        public abstract ITypeHost Find(object doc, string id);

        public abstract string GetTypeId(ITypeHost h, string family);

        public abstract void SetTypeId(ITypeHost h, string family, string id);

        public virtual TypeHolding Holding => TypeHolding.CopyToHost;

        public virtual IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h) => Families;

        /// <summary>
        /// The default chain is ActiveFamilies → FamiliesOf → Families, so overriding FamiliesOf
        /// also changes this.
        /// </summary>
        public virtual IReadOnlyList<FamilyDef> ActiveFamilies(ITypeHost h) => FamiliesOf(h);

        public virtual IReadOnlyList<string> FieldKeys(ITypeHost h) => Array.Empty<string>();

        public virtual object GetField(ITypeHost h, string key) => null;

        public virtual void SetField(ITypeHost h, string key, object v) { }

        /// <summary>
        /// TypeSources ranks every non-empty word by first appearance across sources taken in
        /// Order.
        /// </summary>
        public virtual IReadOnlyList<string> UseWords { get; } = DefaultWords;

        private static readonly string[] DefaultWords = { "đối tượng" };

        public virtual string UseWord(ITypeHost h) => "đối tượng";

        public virtual string GroupWord(ITypeHost h) => UseWord(h);

        /// <summary>
        /// With the defaults, a host named Wall gives: đối tượng "Wall".
        /// </summary>
        public virtual string Label(ITypeHost h) => GroupWord(h) + " \"" + h.Name + "\"";

        public virtual string PreferType(ITypeHost h, FamilyDef f) => null;

        public virtual string MissingType(ITypeHost h, FamilyDef f, IReadOnlyList<TypeDef> types) => null;

        /// <summary>Kho tự sinh loại riêng.</summary>
        public virtual bool CreatesTypes => false;

        /// <summary>
        /// By default no types are created or changed and false is returned.
        /// </summary>
        public virtual bool EnsureTypes(
            IReadOnlyList<ITypeHost> hosts, List<TypeDef> types, ICollection<ITypeHost> lost) => false;

        public virtual IReadOnlyList<string> StateKeys(ITypeHost h) => Array.Empty<string>();

        public virtual IReadOnlyCollection<string> AfterTypesEdit(
            FamilyDef f, IReadOnlyList<TypeDef> before, IReadOnlyList<TypeDef> after,
            IReadOnlyList<ITypeHost> hosts) => Array.Empty<string>();

        /// <summary>
        /// TypeSources.BySelector matches on this value and returns the first source in Order.
        /// </summary>
        public virtual string SelectorSrc => Id;

        public virtual TypeSel BuildSelector(JsonElement edit, JsonElement data) => Selector(TypeSelBuilder.ReadIds(edit));

        /// <summary>
        /// When Selector returns null, the old selector is kept unchanged.
        /// </summary>
        public virtual TypeSel RebuildSelector(TypeSel old) => Selector(old.Items) ?? old;

        public virtual TypeSel Selector(IReadOnlyList<TypeSelItem> items) => TypeSelBuilder.ByFamily(this, items);

        public virtual bool SelectorFollowsTypes => true;

        public virtual Browsers.FamilyCmds Browser => Browsers.FamilyCmds.Default;

        public virtual int? GroupRank(string group) => null;

        public override string ToString() => Id;
    }
}
