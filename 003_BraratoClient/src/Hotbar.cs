using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Client;

/// <summary>
/// What the action rail at the bottom of the screen holds: slot i is key i + 1, i.e. [1] .. [9].
/// </summary>
public sealed class Hotbar
    {
    public const int Slots = 9; // keys 1-9

    /// <summary>
    /// Used directly as an index into the slots, so it must stay within 0..Slots-1.
    /// </summary>
    public int Selected { get; set; }

    public string this[int slot] => _slots[slot];

    /// <summary>The item in the selected slot, or null under an empty slot.</summary>
    public string SelectedItem => _slots[Selected].Length > 0 ? _slots[Selected] : null;

    /// <summary>
    /// Switches to this owner and reads the slots saved under it, if there are any. Does nothing when the owner
    /// hasn't changed.
    /// </summary>
    public void LoadFor(string owner)
        {
        if (_owner == owner)
            {
            return;
            }

        _owner = owner;
        if (Preferences.Current.Hotbars.TryGetValue(owner, out var saved))
            {
            // Saved entries past the ninth are ignored.
            Array.Copy(saved, _slots, Math.Min(saved.Length, Slots));
            }
        }

    /// <summary>
    /// Clears slots whose item is no longer carried, and puts each newly carried item that has no slot yet into the
    /// first empty one.
    /// </summary>
    public void Sync(IEnumerable<string> carriedItems)
        {
        // Duplicate items count once.
        var carried = carriedItems.ToHashSet();
        var changed = false;
        for (var i = 0; i < Slots; i++)
            {
            if (_slots[i].Length > 0 && !carried.Contains(_slots[i]))
                {
                _slots[i] = "";
                changed = true;
                }
            }

        // Only items that weren't carried at the previous Sync are added. An item the player
        // cleared stays unslotted while it remains carried.
        foreach (var item in carried.Where(i => !_carried.Contains(i) && !_slots.Contains(i)))
            {
            var slot = Array.IndexOf(_slots, "");
            // When every slot is full, the new item simply gets no slot.
            if (slot >= 0)
                {
                _slots[slot] = item;
                changed = true;
                }
            }

        // This set is what the next Sync compares against to decide what is new.
        _carried = carried;
        if (changed)
            {
            Save();
            }
        }

    /// <summary>Puts one into a slot; the slot it was already in takes what this slot held.</summary>
    public void Assign(int slot, string item)
        {
        var was = Array.IndexOf(_slots, item);
        if (was >= 0)
            {
            // Swaps the two slots. If the item is in slot 2 and slot 5 holds "x", slot 2 gets "x"
            // and slot 5 gets the item.
            _slots[was] = _slots[slot];
            }
        _slots[slot] = item;
        Save();
        }

    public void Clear(int slot)
        {
        _slots[slot] = "";
        Save();
        }

    /// <summary>Stores a copy of the slots under the current owner, if there is one.</summary>
    private void Save()
        {
        // An empty owner means nothing is stored.
        if (_owner.Length > 0)
            {
            Preferences.Current.SaveHotbar(_owner, (string[])_slots.Clone());
            }
        }

    /// <summary>Selects it if something already holds it; otherwise puts it into the first empty slot, falling back
    /// to the selected one, and selects that.</summary>
    public void Hold(string item)
        {
        var slot = Array.IndexOf(_slots, item);
        if (slot < 0)
            {
            slot = Array.IndexOf(_slots, "");
            Assign(slot >= 0 ? slot : Selected, item);
            slot = Array.IndexOf(_slots, item);
            }
        Selected = slot;
        }

    /// <summary>
    /// Empty slots hold "" rather than null, and the Length checks rely on that.
    /// </summary>
    private readonly string[] _slots = Enumerable.Repeat("", Slots).ToArray();
    private HashSet<string> _carried = [];
    private string _owner = "";
    }
