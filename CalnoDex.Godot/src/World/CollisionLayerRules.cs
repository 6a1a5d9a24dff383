/*
 * Answers membership questions about two fixed sets of collision layer IDs. The constructor copies
 * and sorts both inputs once, and each lookup is then a binary search over the sorted copy.
 */
using System;
using System.Text.Json;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Security.Cryptography;
using Godot;
using CalnoDex;
namespace CalnoDex.World {
    public sealed class CollisionLayerRules {
        readonly int[] _disabled, _unrestricted;
        public CollisionLayerRules(ReadOnlySpan<int> disabled, ReadOnlySpan<int> unrestricted) {
            _disabled = disabled.ToArray();
            _unrestricted = unrestricted.ToArray();
            Array.Sort(_disabled);
            Array.Sort(_unrestricted);
            // After sorting, index 0 holds the smallest ID, so checking it alone rejects any
            // negative entry. Empty sets pass.
            if (_disabled.Length > 0 && _disabled[0] < 0 || _unrestricted.Length > 0 && _unrestricted[0] < 0)
                throw new ArgumentException("Collision layer IDs must be nonnegative.");
        }
        public bool Disabled(int layer) => Array.BinarySearch(_disabled, layer) >= 0;
        public bool Unrestricted(int layer) => Array.BinarySearch(_unrestricted, layer) >= 0;
    }
}
