/*
 * Keeps per-shortcut preferences as ProgramItemOverride records in the ToolkitDb list, matched by
 * Id without regard to case, and later applies them to a discovered ShortcutItem list. The Set*
 * methods go through Ensure, which creates a record on first use, so records accumulate until
 * Forget removes one. SetOrder rewrites every Sort value in one pass. Apply is a separate step
 * that drops hidden items, copies name and pin overrides, then renumbers Order so items with a
 * Sort come first. No shortcut file is touched; only db and the passed items list change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 安装程序对「发现到的那批快捷方式」的本地偏好：隐藏 / 改名 / 置顶 / 排序。
    /// **不会删任何快捷方式文件**。
    /// </summary>
    public static class ProgramLayoutService
    {
        private static IEnumerable<ProgramItemOverride> All(ToolkitDb db)
        {
            // A null db or null list reads as empty, so Find, HasHiddenCount and RestoreHidden
            // return null or zero instead of throwing.
            return db?.ProgramOverrides ?? Enumerable.Empty<ProgramItemOverride>();
        }

        public static ProgramItemOverride Find(ToolkitDb db, string id)
        {
            // Ids rejected by Net35.IsWhite never match a record.
            if (Net35.IsWhite(id)) return null;
            return All(db).FirstOrDefault(o => o != null &&
                                               string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static ProgramItemOverride Ensure(ToolkitDb db, string id)
        {
            // Unlike All, Ensure dereferences db directly, so callers must pass a non-null db.
            if (db.ProgramOverrides == null)
                db.ProgramOverrides = new List<ProgramItemOverride>();
            // The id is trimmed both for lookup and for the stored Id, so "App " and "app" resolve
            // to the same record.
            var hit = Find(db, id?.Trim());
            if (hit != null) return hit;
            var o = new ProgramItemOverride { Id = (id ?? "").Trim() };
            db.ProgramOverrides.Add(o);
            return o;
        }

        public static int HiddenCount(ToolkitDb db)
        {
            return All(db).Count(o => o != null && o.Hidden);
        }

        /// <summary>
        /// Records stay in the list with Hidden cleared; their Sort was nulled by SetHidden, so
        /// restored items are placed after all explicitly sorted items in Apply.
        /// </summary>
        public static int RestoreHidden(ToolkitDb db)
        {
            int n = 0;
            foreach (var o in All(db))
            {
                if (o != null && o.Hidden)
                {
                    o.Hidden = false;
                    n++;
                }
            }
            return n;
        }

        public static void SetName(ToolkitDb db, string id, string name)
        {
            if (Net35.IsWhite(id)) return;
            // A null or blank name is stored as-is, and Apply ignores blank names, so this
            // effectively reverts to the discovered name.
            Ensure(db, id).Name = (name ?? "").Trim();
        }

        public static void SetHidden(ToolkitDb db, string id)
        {
            if (Net35.IsWhite(id)) return;
            var o = Ensure(db, id);
            o.Hidden = true;
            // Clearing Sort takes the hidden item out of the explicit order, so it does not keep a
            // slot among the sorted items.
            o.Sort = null;
        }

        public static void SetPinned(ToolkitDb db, string id, bool pinned)
        {
            if (Net35.IsWhite(id)) return;
            // Pinned is nullable; once set here it always holds a concrete value, so only records
            // never pinned or unpinned leave the discovered pin state alone.
            Ensure(db, id).Pinned = pinned;
        }

        /// <summary>按展示顺序重写全部 Sort。</summary>
        public static void SetOrder(ToolkitDb db, IEnumerable<string> orderedIds)
        {
            if (db == null || orderedIds == null) return;
            // Blank ids are dropped and the sequence is enumerated once into a list, so a lazy
            // orderedIds is read only once.
            var list = orderedIds.Where(x => !Net35.IsWhite(x)).ToList();
            foreach (var o in All(db))
            {
                // Every old Sort is cleared first, so ids missing from the new order lose their
                // position. For example, with A=0 and B=1, SetOrder([B]) leaves B=0 and A
                // unsorted.
                if (o != null) o.Sort = null;
            }
            // Ensure creates records for ids not seen before; a repeated id ends with the index of
            // its last occurrence, because Ensure returns the same record.
            for (int i = 0; i < list.Count; i++)
                Ensure(db, list[i]).Sort = i;
        }

        public static void Forget(ToolkitDb db, string id)
        {
            if (db?.ProgramOverrides == null || Net35.IsWhite(id)) return;
            // Removing the record reverts name, pin, hidden state and sort for that id together.
            db.ProgramOverrides.RemoveAll(o => o != null &&
                                               string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 用 overrides 覆盖发现到的结果（名称 / 置顶 / 排序 / 隐藏）。
        /// 调用方负责把 db 里的 ProgramOverrides 传进来。
        /// </summary>
        public static void Apply(IList<ShortcutItem> items, IEnumerable<ProgramItemOverride> overrides)
        {
            if (items == null || items.Count == 0) return;

            // If two overrides share an Id, the later one replaces the earlier one in the map.
            var map = new Dictionary<string, ProgramItemOverride>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in overrides ?? Enumerable.Empty<ProgramItemOverride>())
            {
                if (o != null && !Net35.IsWhite(o.Id))
                    map[o.Id] = o;
            }
            if (map.Count == 0) return;

            // Iterating backwards keeps RemoveAt from shifting items that have not been visited
            // yet.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var it = items[i];
                if (it == null) continue;
                if (map.TryGetValue(it.Id ?? "", out var o) && o.Hidden)
                    items.RemoveAt(i);
            }

            foreach (var it in items)
            {
                if (it == null) continue;
                if (!map.TryGetValue(it.Id ?? "", out var o)) continue;
                // Only a non-blank override name replaces the discovered name.
                if (!Net35.IsWhite(o.Name)) it.Name = o.Name;
                if (o.Pinned.HasValue) it.Pinned = o.Pinned.Value;
            }

            // Items with a Sort are numbered first in ascending Sort, then the rest in their
            // current list order. For example, with X,Y,Z and Sort Z=0, X=5, the result is Z=0,
            // X=1, Y=2. The stable OrderBy keeps list order for equal Sort values.
            int next = 0;
            foreach (var it in items.Where(i => HasSort(map, i)).OrderBy(i => map[i.Id].Sort.Value).ToList())
                it.Order = next++;

            foreach (var it in items.Where(i => i != null && !HasSort(map, i)))
                it.Order = next++;
        }

        /// <summary>
        /// This is true only for a non-null item whose override has a Sort value.
        /// </summary>
        private static bool HasSort(Dictionary<string, ProgramItemOverride> map, ShortcutItem item)
        {
            if (item == null) return false;
            return map.TryGetValue(item.Id ?? "", out var o) && o.Sort.HasValue;
        }
    }
}
