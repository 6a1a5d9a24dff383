/*
 * Keeps members in two lists: an active list bounded by a fixed capacity and an unbounded inactive
 * list. Each member is found by an identity that a supplied function computes. Members enter only
 * through AddInactive, which rejects null identities and duplicates across both lists. After that,
 * SetActive, Activate and Deactivate only move members between the lists. Lookups are linear scans
 * that call the identity function on each member, checking the active list first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CalnoDex.Party;

public sealed class Roster<TId, TMember> where TMember : class
{
    private readonly Func<TMember, TId> _identify;
    private readonly List<TMember> _active, _inactive;
    private readonly EqualityComparer<TId> _identities = EqualityComparer<TId>.Default;
    public int Capacity { get; }
    public IReadOnlyList<TMember> Active => _active;
    public IReadOnlyList<TMember> Inactive => _inactive;

    public Roster(int capacity, Func<TMember, TId> identify)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _identify = identify ?? throw new ArgumentNullException(nameof(identify));
        Capacity = capacity;
        _active = new List<TMember>(capacity);
        _inactive = new List<TMember>();
    }

    public void AddInactive(TMember member)
    {
        ArgumentNullException.ThrowIfNull(member);
        var id = _identify(member);
        if (id is null) throw new ArgumentException("A roster member needs an identity.", nameof(member));
        foreach (var active in _active)
            if (_identities.Equals(_identify(active), id))
                throw new InvalidOperationException("Roster identity already exists.");
        foreach (var inactive in _inactive)
            if (_identities.Equals(_identify(inactive), id))
                throw new InvalidOperationException("Roster identity already exists.");
        _inactive.EnsureCapacity(_active.Count + _inactive.Count + 1);
        _inactive.Add(member);
    }

    public TMember Get(TId id) =>
        TryGet(id, out var member) ? member : throw new KeyNotFoundException("Unknown roster member.");

    public bool TryGet(TId id, [NotNullWhen(true)] out TMember? member)
    {
        foreach (var active in _active)
            if (_identities.Equals(_identify(active), id)) { member = active; return true; }
        foreach (var inactive in _inactive)
            if (_identities.Equals(_identify(inactive), id)) { member = inactive; return true; }
        member = null;
        return false;
    }

    public void SetActive(ReadOnlySpan<TId> identities)
    {
        if (identities.Length > Capacity) throw new ArgumentException("The party exceeds its capacity.", nameof(identities));
        for (var i = 0; i < identities.Length; i++)
        {
            // Get throws KeyNotFoundException for an unknown identity, so a bad list is rejected
            // before either list changes.
            Get(identities[i]);
            // Compares each identity with all earlier ones, so a repeated identity is rejected
            // whatever its position.
            for (var previous = 0; previous < i; previous++)
                if (_identities.Equals(identities[previous], identities[i]))
                    throw new ArgumentException("A party cannot contain a member twice.", nameof(identities));
        }
        // All current members move to the end of the inactive list first, so the new party is
        // drawn from one list in the given order; for example, active [A,B] with identities [B,C]
        // leaves A in the inactive list and makes the active list [B,C].
        foreach (var active in _active) _inactive.Add(active);
        _active.Clear();
        foreach (var id in identities)
            for (var i = 0; i < _inactive.Count; i++)
                if (_identities.Equals(_identify(_inactive[i]), id))
                {
                    var member = _inactive[i];
                    _inactive.RemoveAt(i);
                    _active.Add(member);
                    break;
                }
    }

    /// <summary>
    /// Returns false for a member already active and throws for an unknown identity; the capacity
    /// check applies only when an inactive member would move.
    /// </summary>
    public bool Activate(TId id)
    {
        foreach (var active in _active)
            if (_identities.Equals(_identify(active), id)) return false;
        for (var i = 0; i < _inactive.Count; i++)
            if (_identities.Equals(_identify(_inactive[i]), id))
            {
                if (_active.Count == Capacity) throw new InvalidOperationException("The active roster is full.");
                var member = _inactive[i];
                _inactive.RemoveAt(i);
                _active.Add(member);
                return true;
            }
        throw new KeyNotFoundException("Unknown roster member.");
    }

    public bool Deactivate(TId id)
    {
        for (var i = 0; i < _active.Count; i++)
            if (_identities.Equals(_identify(_active[i]), id))
            {
                var member = _active[i];
                _active.RemoveAt(i);
                _inactive.Add(member);
                return true;
            }
        // Reached for a member that is known but already inactive, where it returns false, or for
        // an unknown identity, which throws.
        Get(id);
        return false;
    }
}
