/*
 * Turns key hook events into a description of the keys held together. BuildGroups replays the
 * events against the set of keys held now and stores a snapshot whenever accepted events switch
 * between presses and releases. MergeCommonKeys then folds keys that neighbouring snapshots share
 * into nested groups. Describe prints that structure, and falls back to a flat ▼/▲ listing if
 * building it throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CyvoRo.Utils.Hooking;

public static class KeySequenceBuilder
{
    private static readonly List<Binding> EmptyBindings = new List<Binding>(0);

    public static string Describe(IEnumerable<KeyHookEventArgs> events)
    {
        try {
            return BuildGroups(events).ToString();
        } catch (Exception ex) {
            // Any exception, including the InvalidDataException from MergeCommonKeys, is logged
            // and answered with the flat listing instead.
            Logger.Log("" + ex);
            return DescribePlain(events);
        }
    }

    private static string DescribePlain(IEnumerable<KeyHookEventArgs> events)
    {
        StringBuilder builder = new StringBuilder();
        foreach (KeyHookEventArgs keyEvent in events) {
            if (builder.Length != 0) {
                builder.Append(StringTable.Get(-302981996));
            }
            KeyOperation operation = KeyOperationNormalizer.Normalize(keyEvent.Operation);
            char arrow;
            if (operation == KeyOperation.KEYDOWN) {
                arrow = '▼';
            } else {
                arrow = '▲';
            }
            builder.Append(arrow);
            builder.Append(KeyNameFormatter.KeyName(keyEvent.Key));
        }

        return builder.ToString();
    }

    public static object BuildGroups(IEnumerable<KeyHookEventArgs> events)
    {
        // current holds the keys pressed now; groups collects a snapshot each time the direction
        // of accepted events flips.
        KeyGroup current = new KeyGroup(new Binding[0]);
        List<Binding> groups = new List<Binding>();
        KeyOperation lastOperation = KeyOperation.KEYDOWN;
        bool started = false;
        foreach (KeyHookEventArgs keyEvent in events) {
            KeyOperation operation = KeyOperationNormalizer.Normalize(keyEvent.Operation);
            KeyShortcut shortcut = new KeyShortcut(keyEvent.Key, false);
            // A key-down for a key already held and a key-up for a key not held are both ignored,
            // so they neither flip the direction nor change current.
            if (operation != KeyOperation.KEYDOWN || !current.GetChildren().Contains(shortcut)) {
                if (operation != KeyOperation.KEYUP || current.GetChildren().Contains(shortcut)) {
                    int index;
                    KeyShortcut held;
                    // On a flip after the first accepted event, a copy of current is stored and
                    // each held key is replaced by one with the enabled flag set. Example: Ctrl
                    // down, C down, C up stores {Ctrl, C} when the C release arrives.
                    if (operation != lastOperation) {
                        if (started) {
                            groups.Add(current.Copy());
                            lastOperation = operation;
                            for (index = 0; index < current.GetChildren().Count; index++) {
                                held = (KeyShortcut)current.GetChildren()[index];
                                if (!held.IsEnabled()) {
                                    current.GetChildren()[index] = new KeyShortcut(held.GetKey(), true);
                                }
                            }
                        }
                    }
                    started = true;
                    switch (operation) {
                        case KeyOperation.KEYDOWN:
                            current.GetChildren().Add(shortcut);
                            break;
                        case KeyOperation.KEYUP:
                            current.GetChildren().Remove(shortcut);
                            break;
                    }
                }
            }
        }
        // A trailing run of presses has no release to trigger its snapshot, so current itself is
        // added. A run ending in releases was already stored at its flip.
        if (started && lastOperation == KeyOperation.KEYDOWN) {
            groups.Add(current);
        }
        {
            CompositeSelector result = new CompositeSelector(groups);
            MergeCommonKeys(result);
            return result;
        }
    }

    private static void MergeCommonKeys(CompositeSelector list)
    {
        // After a merge, start..end has collapsed into index start, so the next pass begins at the
        // group after it.
        for (int start = 0; start < list.GetChildren().Count; start++) {
            Predicate<Binding> isCommon = null;
            {
                int commonCount = 0;
                List<Binding> common = null;
                int end = -1;
                KeyGroup group = list.GetChildren()[start] as KeyGroup;
                // Raises InvalidDataException if any leading shortcut of the KeyGroup at start is
                // enabled; the scan stops at the first child that is not a KeyShortcut.
                if (group != null) {
                    for (int index = 0; index < group.GetChildren().Count; index++) {
                        KeyShortcut shortcut = group.GetChildren()[index] as KeyShortcut;
                        if (shortcut == null) {
                            break;
                        }
                        if (shortcut.IsEnabled()) {
                            throw new InvalidDataException();
                        }
                    }
                }
                // Grows the run while neighbours share keys. Each adjacent pair's shared keys are
                // narrowed by the run's common set, and an empty result ends the run at next - 1.
                // Example: {Ctrl,C}, {Ctrl,V}, {Alt} gives {Ctrl}, then nothing, so end = 1.
                for (int next = start + 1; next < list.GetChildren().Count; next++) {
                    List<Binding> shared = GetCommonKeys(list.GetChildren()[next - 1] as KeyGroup, list.GetChildren()[next] as KeyGroup);
                    if (common != null) {
                        shared = Intersect(shared, common);
                    }
                    int sharedCount = shared.Count;
                    if (sharedCount == 0) {
                        end = next - 1;
                        break;
                    } else {
                        if (commonCount == 0) {
                            end = next;
                            commonCount = sharedCount;
                            common = shared;
                        } else {
                            // Intersecting with common cannot grow it, so an equal count only
                            // extends end, and a smaller count also narrows common.
                            if (commonCount <= sharedCount) {
                                end = next;
                            } else {
                                if (commonCount > sharedCount) {
                                    end = next;
                                    commonCount = sharedCount;
                                    common = shared;
                                }
                            }
                        }
                    }
                }
                // Replaces the run with a KeyGroup that holds the common keys followed by a
                // CompositeSelector of the members, which lose those keys in place. For the
                // example this gives [Ctrl, [{C}, {V}]] followed by {Alt}. The recursive call
                // factors the members further.
                if (end > start && commonCount > 0) {
                    KeyGroup merged = new KeyGroup(new Binding[0]);
                    CompositeSelector inner = new CompositeSelector(new Binding[0]);
                    merged.GetChildren().AddRange(common);
                    for (int index = start; index <= end; index++) {
                        KeyGroup member = (KeyGroup)list.GetChildren()[index];
                        List<Binding> keys = member.GetChildren();
                        if (isCommon == null) {
                            isCommon = (Binding binding) =>
                            {
                                return common.Contains(binding);
                            }
                            ;
                        }
                        keys.RemoveAll(isCommon);
                        inner.GetChildren().Add(member);
                    }
                    merged.GetChildren().Add(inner);
                    list.GetChildren()[start] = merged;
                    list.GetChildren().RemoveRange(start + 1, end - start);
                    MergeCommonKeys(inner);
                }
            }
        }
    }

    private static List<Binding> GetCommonKeys(KeyGroup first, KeyGroup second)
    {
        if (first == null || second == null) {
            // A null argument, meaning a neighbour that is not a KeyGroup, counts as nothing in
            // common.
            return EmptyBindings;
        }
        return Intersect(first.GetChildren(), second.GetChildren());
    }

    private static List<Binding> Intersect(List<Binding> first, List<Binding> second)
    {
        // The result follows first's order and is allocated only when a match is found; with none,
        // the shared EmptyBindings is returned, so callers must not add to it.
        List<Binding> result = null;
        for (int index = 0; index < first.Count; index++) {
            if (second.Contains(first[index])) {
                if (result == null) {
                    result = new List<Binding>();
                }
                result.Add(first[index]);
            }
        }
        if (result == null) {
            return EmptyBindings;
        }
        return result;
    }
}
