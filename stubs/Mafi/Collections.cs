// Stand-in for the game's Mafi assemblies: only what the mod, its tests and its example call.
using System.Collections.Generic;

namespace Mafi.Collections;

public class Dict<TKey, TValue> : Dictionary<TKey, TValue> {
}
